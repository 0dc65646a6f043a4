// A script made in the Default raft is opened in /scripts/edit (Monaco), changed, saved, and
// committed on /scripts/commit; the raft then holds the change.
// node tests/tries/script-editor.js http://127.0.0.1:PORT
const { run, check } = require('./library-client');

run(async ({ page }, base) => {
    const name = 'try-edit-' + Date.now() + '.otter';
    const scriptId = 'Default::Script::' + name;
    await page.goto(base + '/scripts/create');
    await page.selectOption('select', '.otter');
    await page.fill('input[type=text]', name);
    await Promise.all([page.waitForNavigation(), page.click('button[type=submit]')]);

    await page.goto(base + '/scripts/edit?ScriptId=' + encodeURIComponent(scriptId));
    await page.waitForSelector('.script-editor .monaco-editor .view-lines');
    check(true, '/scripts/edit shows the script in Monaco');

    await page.click('.script-editor .view-lines');
    await page.keyboard.press('Control+End');
    await page.keyboard.type('Log-Information try;');
    await page.click('.edit-script-page button.save');
    await page.waitForFunction(() => /uncommitted changes/.test(document.querySelector('.editor-status').textContent));
    check(true, 'the change is saved as the working copy');

    await Promise.all([page.waitForNavigation(), page.click('.edit-script-page button.commit')]);
    check(page.url().includes('/scripts/commit'), 'Commit leads to /scripts/commit');
    await page.waitForSelector('.script-diff .monaco-diff-editor');
    await Promise.all([page.waitForNavigation(), page.click('.commit-script-page button.commit')]);

    await page.goto(base + '/scripts/edit?ScriptId=' + encodeURIComponent(scriptId));
    await page.waitForSelector('.script-editor .monaco-editor .view-lines');
    await page.waitForFunction(() => /Log-Information try;/.test(monaco.editor.getModels()[0].getValue()));
    const status = await page.textContent('.editor-status');
    check(status.trim() === '', 'after the commit the script holds the change and no working copy is left');
});
