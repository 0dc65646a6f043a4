// /osve's dialogs of the Ensure operations show their configuration's fields; a role's configuration built in
// /osve with an Ensure-Asset of a file uploaded on /scripts commits with its arguments and, remediated on the
// role's local server, writes the file. Needs the service (start-behind.sh PORT DB service) on this machine.
// node tests/tries/ensure-operation-editor.js http://127.0.0.1:PORT
const { run, check, upload } = require('./library-client');
const fs = require('fs');
const path = require('path');

run(async ({ page, context }, base) => {
    const name = 'try-ensure-' + Date.now();
    const asset = await upload(page, base, name + '.txt', 'written by Ensure-Asset\n');
    const target = path.join(path.dirname(asset), 'out');

    const field = (label) => `.slim-form-field:has(.label:text-is("${label}")) `;
    await page.goto(base + '/roles/edit');
    await page.fill(field('Name:') + 'input', name);
    await Promise.all([page.waitForNavigation(), page.click('button:text("Save Server Role")')]);
    await page.goto(base + '/servers/edit/local');
    await page.fill(field('Server name:') + 'input', name + '-server');
    await Promise.all([page.waitForNavigation(), page.click('button:text("Save")')]);
    await page.goto(base + '/servers/details?ServerName=' + name + '-server');
    const assign = await page.getAttribute('a:text("assign roles")', 'href');
    await page.goto(base + assign);
    await page.click('.select2-container');
    await page.keyboard.type(name);
    await page.keyboard.press('Enter');
    await Promise.all([page.waitForNavigation(), page.click('button:text("Assign Server Roles")')]);

    await page.goto(base + '/roles/role?ServerRoleName=' + name);
    const [osve] = await Promise.all([context.waitForEvent('page'), page.click('a:text("Edit Desired Configuration")')]);
    await osve.waitForFunction(() => document.querySelector('.osve-page .editor-status')?.textContent.startsWith('loading') === false);
    const labels = () => osve.$$eval('.osve-dialog-body .slim-form-field > .label', (ls) => ls.map((l) => l.textContent));
    const add = async (operation) => {
        await osve.click('.osve-script > button.osve-add');
        await osve.fill('.osve-search', operation);
        await osve.click(`.osve-found a:has-text("${operation}")`);
        await osve.waitForSelector('.osve-dialog-body .slim-form-field');
    };
    await add('Ensure-Server');
    check((await labels()).length > 1, 'the Ensure-Server dialog shows its fields: ' + (await labels()).join(' '));
    await osve.click('.osve-dialog button:text-is("Cancel")');
    await add('Ensure-Asset');
    const want = ['Asset name:', 'Raft name:', 'Asset type:', 'Target directory:', 'Rename asset to:', 'Exists:'];
    check(JSON.stringify(await labels()) === JSON.stringify(want), 'the Ensure-Asset dialog shows its fields: ' + (await labels()).join(' '));
    await osve.fill(field('Asset name:') + 'input', name + '.txt');
    await osve.fill(field('Target directory:') + 'input', target);
    await osve.click('.osve-dialog button.osve-ok');
    await osve.waitForSelector('.osve-statements > .osve-statement');
    await osve.click('.osve-page button.commit');
    await osve.waitForFunction(() => document.querySelector('.osve-page .editor-status').textContent === 'committed');
    check(await osve.locator('.editor-errors li').count() === 0, 'the configuration is saved and committed without errors');

    await page.goto(base + '/scripts/edit?ScriptId=' + encodeURIComponent('Default::ServerRoles::' + name));
    await page.waitForSelector('.script-editor .monaco-editor .view-lines');
    const text = await page.evaluate(() => monaco.editor.getModels()[0].getValue());
    check(text.includes(`Name: ${name}.txt`) && text.includes(`Directory: ${target}`), 'the role\'s configuration holds the arguments: ' + text.replace(/\s+/g, ' ').trim());

    // Remediated by a job on the server (drift is not collected behind the licence check).
    await page.goto(base + '/jobs/create-remediating?' + assign.split('?')[1]);
    await page.click('button:text-is("Remediate Drift")');
    const file = path.join(target, name + '.txt');
    for (let i = 0; i < 60 && !fs.existsSync(file); i++)
        await page.waitForTimeout(1000);
    check(fs.existsSync(file) && fs.readFileSync(file, 'utf8') === 'written by Ensure-Asset\n', 'remediating the role writes the asset file ' + file);
});
