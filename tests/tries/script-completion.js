// On /scripts/edit of an OtterScript, Ctrl+Space completes an operation name typed up to or past its
// hyphen or its namespace (the name is inserted once), a variable after "$", and a parameter's value after "Name: ".
// node tests/tries/script-completion.js http://127.0.0.1:PORT
const { run, check } = require('./library-client');

run(async ({ page }, base) => {
    const name = 'try-complete-' + Date.now() + '.otter';
    await page.goto(base + '/scripts/create');
    await page.selectOption('select', '.otter');
    await page.fill('input[type=text]', name);
    await Promise.all([page.waitForNavigation(), page.click('button[type=submit]')]);
    await page.goto(base + '/scripts/edit?ScriptId=' + encodeURIComponent('Default::Script::' + name));
    await page.waitForSelector('.script-editor .monaco-editor .view-lines');

    // Types the text into an emptied editor, asks for completions, takes the one named and returns the line.
    const complete = async (typed, label) => {
        await page.evaluate(() => monaco.editor.getModels()[0].setValue(''));
        await page.click('.script-editor .view-lines');
        await page.keyboard.type(typed);
        await page.keyboard.press('Escape');
        await page.keyboard.press('Control+Space');
        await page.click(`.suggest-widget.visible .monaco-list-row[aria-label^="${label}"]`);
        return page.evaluate(() => monaco.editor.getModels()[0].getLineContent(1));
    };

    for (const typed of ['Ensure-', 'Ensure-As', 'Ensure-Asset']) {
        const line = await complete(typed, 'Ensure-Asset');
        check(line === 'Ensure-Asset', `"${typed}" completes to Ensure-Asset once (${line})`);
    }
    const docker = await complete('Docker::Coll', 'Docker::Collect-Containers');
    check(docker === 'Docker::Collect-Containers;', `a namespaced name completes once (${docker})`);
    check(await complete('$ServerNa', 'ServerName') === '$ServerName', 'a variable completes after "$"');
    check(await complete('Ensure-Server(Exists: tr', 'true') === 'Ensure-Server(Exists: true)', 'a parameter value completes after "Exists: "');
});
