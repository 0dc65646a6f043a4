// A new role with a server: "Edit Desired Configuration" on the role's page opens /osve on its empty
// configuration; a Log statement is added and committed; the role's page no longer says that no desired
// configuration is specified, and the same link opens /osve again with the statement.
// node tests/tries/role-configuration.js http://127.0.0.1:PORT
const { run, check } = require('./library-client');

run(async ({ page, context }, base) => {
    const name = 'try-role-' + Date.now();
    const field = (label) => `.slim-form-field:has(.label:text-is("${label}")) `;
    await page.goto(base + '/servers/edit/local');
    await page.fill(field('Server name:') + 'input', name + '-server');
    await Promise.all([page.waitForNavigation(), page.click('button:text("Save")')]);
    await page.goto(base + '/roles/edit');
    await page.fill(field('Name:') + 'input', name);
    await Promise.all([page.waitForNavigation(), page.click('button:text("Save Server Role")')]);

    const rolePage = base + '/roles/role?ServerRoleName=' + name;
    await page.goto(rolePage);
    await page.goto(base + await page.getAttribute('a:text("assign servers")', 'href'));
    await page.click(field('Assigned servers:') + '.select2-container');
    await page.keyboard.type(name + '-server');
    await page.waitForSelector('.select2-highlighted');
    await page.keyboard.press('Enter');
    await Promise.all([page.waitForNavigation(), page.click('button:text("Assign Server Roles")')]);

    await page.goto(rolePage);
    check(await page.isVisible('text=No desired configuration has been specified.'), 'the role\'s page: no desired configuration yet');
    const open = async () => {
        const [popup] = await Promise.all([context.waitForEvent('page'), page.click('a:text("Edit Desired Configuration")')]);
        await popup.waitForFunction(() => document.querySelector('.osve-page .editor-status')?.textContent.startsWith('loading') === false);
        return popup;
    };
    let popup = await open();
    check(popup.url().includes('/osve?') && await popup.locator('.osve-statement').count() === 0, 'the link opens /osve on the empty configuration');

    await popup.click('.osve-script > button.osve-add');
    await popup.fill('.osve-search', 'Log Text');
    await popup.click('.osve-found a:has-text("Log Text")');
    await popup.waitForSelector('.osve-dialog-body select');
    await popup.selectOption('.osve-dialog-body select', 'Information');
    await popup.fill('.osve-dialog-body input[type=text]', 'hello from the role');
    await popup.click('.osve-dialog button.osve-ok');
    await popup.waitForSelector('.osve-statements > .osve-statement');
    await popup.click('.osve-page button.commit');
    await popup.waitForFunction(() => document.querySelector('.osve-page .editor-status').textContent === 'committed');
    check(await popup.locator('.editor-errors li').count() === 0, 'the configuration is saved and committed without errors');
    await popup.close();

    await page.goto(rolePage);
    const status = (await page.textContent('.info-box')).replace(/\s+/g, ' ').trim();
    check(!status.includes('No desired configuration'), 'the role\'s page shows its configuration: ' + status);

    popup = await open();
    await popup.waitForSelector('.osve-statements > .osve-statement');
    check(popup.url().includes('/osve?') && await popup.locator('.osve-statement').count() === 1, 'the same link opens /osve again with the statement');
    await popup.close();
});
