// The smaller page scripts: the home page's pie charts, the onboarding
// terminal, automatic activation (refused behind the licence check), the SAML pages' next step,
// the role editor's built-in note, and a reference item opened on /reference/operations.
const { run } = require('./library-client');

run(async ({ page }, base) => {
    await page.goto(base + '/roles/edit');
    await page.fill('input[type=text]', 'try-role-' + Date.now());
    await Promise.all([page.waitForNavigation(), page.click('text=Save Server Role')]);
    await page.goto(base + '/');
    await page.waitForFunction(() => Array.from(document.querySelectorAll('canvas')).some(c => window.Chart && Chart.getChart(c)));

    await page.goto(base + '/demo/ahterm?ServerName=try');
    await page.waitForSelector('.ahterm-output :text("Welcome to DemoTerm!")');
    await page.fill('.ahterm-input', 'echo hello terminal');
    await page.press('.ahterm-input', 'Enter');
    await page.waitForSelector('.ahterm-output div:text-is("hello terminal")');

    await page.goto(base + '/administration/licensing/activate');
    await page.waitForSelector('#ctlStatusImg :text("Activate manually")', { timeout: 30000 });

    for (const saml of ['configure-saml-azure-ad', 'configure-saml-ping-id']) {
        await page.goto(base + '/administration/security/external/' + saml + '?Step=1');
        await page.click('#btnStep1OfTheNext');
        await page.locator('input[placeholder]').first().waitFor({ state: 'visible' });
    }

    await page.goto(base + '/administration/security/tasks/edit');
    await page.fill('.slim-form-field input[type=text]', 'Administer');
    await page.locator('.info-box:has-text("is a built-in task")').waitFor({ state: 'visible' });

    await page.goto(base + '/reference/operations');
    const link = page.locator('.doc-item-link').first();
    const title = await link.innerText();
    await link.click();
    await page.waitForSelector(`.ui-dialog:visible h1, .ui-dialog:visible :text("${title}")`);
    if (!/\/reference\/operations$/.test(page.url()))
        throw new Error('the reference link left the page: ' + page.url());
});
