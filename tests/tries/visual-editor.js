// /osve loads a script of the Default raft, a Log statement is added through the statement editor,
// and the script is saved (committed): it then opens with that statement.
// node tests/tries/visual-editor.js http://127.0.0.1:PORT
const { run, check } = require('./library-client');

run(async ({ page }, base) => {
    const name = 'try-osve-' + Date.now() + '.otter';
    const url = base + '/osve?ScriptId=' + encodeURIComponent('Default::Script::' + name);
    await page.goto(base + '/scripts/create');
    await page.selectOption('select', '.otter');
    await page.fill('input[type=text]', name);
    await Promise.all([page.waitForNavigation(), page.click('button[type=submit]')]);

    await page.goto(url);
    await page.waitForFunction(() => document.querySelector('.osve-page .editor-status').textContent !== 'loading...');
    check(await page.locator('.osve-statement').count() === 0, '/osve loads the blank script');

    await page.click('.osve-script > button.osve-add');
    await page.fill('.osve-search', 'Log Text');
    await page.click('.osve-found a:has-text("Log Text")');
    await page.waitForSelector('.osve-dialog-body select');
    check(/Log/.test(await page.textContent('.osve-dialog h3')), 'the statement editor opens for a Log statement');

    await page.selectOption('.osve-dialog-body select', 'Information');
    await page.fill('.osve-dialog-body input[type=text]', 'hello from the visual editor');
    await page.click('.osve-dialog button.osve-ok');
    await page.waitForSelector('.osve-statements > .osve-statement');
    check(!(await page.isVisible('.osve-dialog')), 'the statement is added and the editor closes');

    await page.click('.osve-page button.commit');
    await page.waitForFunction(() => document.querySelector('.osve-page .editor-status').textContent === 'committed');
    check(await page.locator('.editor-errors li').count() === 0, 'the script is saved and committed without errors');

    await page.goto(url);
    await page.waitForSelector('.osve-statements > .osve-statement');
    check(await page.locator('.osve-statement').count() === 1, '/osve opens the script again with the added statement');

    await page.goto(url.replace('/osve?', '/scripts/edit?'));
    await page.waitForSelector('.script-editor .monaco-editor .view-lines');
    const text = await page.evaluate(() => monaco.editor.getModels()[0].getValue());
    check(/hello from the visual editor/.test(text), 'the raft holds the script with the statement: ' + text.replace(/\s+/g, ' ').trim());
});
