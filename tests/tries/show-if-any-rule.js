// A part with several show-if rules shows while any one of them matches: a job template targeting
// "All servers in environment(s)" shows the environments picker, saves, reopens with it and runs on that
// environment's server; day 30 of a monthly recurring schedule shows its warning. Needs the service
// (start-behind.sh PORT DB service); it adds an environment and a local server in it.
const { run, check, upload } = require('./library-client');

run(async ({ page }, base) => {
    const name = 'try-showif-' + Date.now();
    const environments = '.slim-form-field:has(.label:text-is("Environments:"))';
    const targeting = '.slim-form-field:has(.label:text-is("Server targeting:")) select';
    await page.goto(base + '/environments');
    await page.click('a.button:text("Add Environment")');
    let frame = await (await page.waitForSelector('.ah-modal iframe')).contentFrame();
    await frame.fill('input[type=text]', name);
    await Promise.all([page.waitForNavigation(), frame.click('button:text("Save Environment")')]);

    await page.goto(base + '/servers/edit/local');
    await page.fill('.slim-form-field:has(.label:text-is("Server name:")) input', name);
    await page.$eval('.slim-form-field:has(.label:text-is("Environment:")) select', (s, env) => {
        s.value = [...s.options].find((o) => o.text === env).value;
        s.dispatchEvent(new Event('change', { bubbles: true }));
    }, name);
    await Promise.all([page.waitForNavigation(), page.click('text=Save')]);

    await upload(page, base, name + '.otter', 'Log-Information "ran on $ServerName";\n');

    await page.goto(base + '/jobs/templates/create?ScriptId=' + encodeURIComponent('Default::Script::' + name + '.otter'));
    await page.fill('input[type=text]', name);
    await page.selectOption(targeting, { label: 'All servers in environment(s)' });
    check(await page.locator(environments).isVisible(), '"All servers in environment(s)" shows the environments picker');
    await page.fill(environments + ' .select2-input', name);
    await page.keyboard.press('Enter');
    await Promise.all([page.waitForNavigation(), page.click('button:text("Create Job Template")')]);

    const templateId = encodeURIComponent('Default::JobTemplate::' + name);
    await page.goto(base + '/jobs/templates/template?TemplateId=' + templateId);
    await page.click('.titled-container:has-text("Server Targeting") a:text-is("edit")');
    frame = await (await page.waitForSelector('.ah-modal iframe')).contentFrame();
    await frame.waitForSelector(targeting);
    check(await frame.locator(environments).isVisible() && await frame.locator(environments + ' .select2-search-choice:has-text("' + name + '")').count() === 1,
        'the saved template reopens with the environments picker and its environment');

    await page.goto(base + '/jobs/from-template?JobTemplateId=' + templateId);
    await Promise.all([page.waitForURL(/execution-in-progress/, { timeout: 20000 }), page.click('button:text-is("Create Job")')]);
    await page.waitForURL(/execution-details/, { timeout: 60000 });
    await page.click('a.scope-name:has-text("Execution")');
    await page.click('a.scope-name:has-text("' + name + '")');
    await page.waitForSelector('.execution-log .log-text:text-is("ran on ' + name + '")');
    check(true, "the job runs on the environment's server");

    await page.goto(base + '/jobs/create-job?ScriptId=' + encodeURIComponent('Default::Script::' + name + '.otter') + '&Recurring=true');
    await page.selectOption('select:has(option[value=Monthly])', 'Monthly');
    const warning = page.locator('text=not all months have those many days');
    await page.selectOption('select:has(option[value="30"])', '28');
    const hiddenOn28 = !(await warning.isVisible());
    await page.selectOption('select:has(option[value="30"])', '30');
    check(hiddenOn28 && await warning.isVisible(), 'day 30 of a monthly schedule shows its warning, day 28 does not');
});
