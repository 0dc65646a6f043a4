// A show-if rule on a checkbox shows its part while the box is ticked: the agent listener's port and thumbprint
// (saved and shown on the dashboard), and a job template's "Restrict to API key", which saves so the job API takes
// that key and refuses another. Needs the service (start-behind.sh PORT DB service).
const { run, check, upload, dialog, closeDialog } = require('./library-client');

run(async ({ page }, base) => {
    const name = 'try-chk-' + Date.now();
    const field = (label) => `.slim-form-field:has(.label:text-is("${label}")) input`;
    const thumbprint = 'A'.repeat(40);
    async function save(frame, button) {
        await closeDialog(page, frame, button);
        await page.waitForLoadState();
    }

    await page.goto(base + '/administration/agent-listener');
    let frame = await dialog(page, 'a:text-is("Configure")');
    await frame.check('text=Listen for connections');
    const shown = await frame.isVisible(field('Listen on port:')) && await frame.isVisible(field('Certificate thumbprint:'));
    await frame.uncheck('text=Listen for connections');
    check(shown && !await frame.isVisible(field('Listen on port:')) && !await frame.isVisible(field('Certificate thumbprint:')),
        'ticking "Listen for connections" shows the port and thumbprint, unticking hides them');
    await frame.check('text=Listen for connections');
    await frame.fill(field('Listen on port:'), '49342');
    await frame.fill(field('Certificate thumbprint:'), thumbprint);
    await save(frame, 'Save');
    await page.goto(base + '/administration/agent-listener');
    check(/Status: Enabled[\s\S]*on port 49342/.test(await page.textContent('.info-box')), 'the listener saves enabled on its port');
    frame = await dialog(page, 'a:text-is("Configure")');
    check(await frame.inputValue(field('Certificate thumbprint:')) === thumbprint, 'the listener saves its thumbprint');
    await frame.uncheck('text=Listen for connections');
    await save(frame, 'Save');

    await page.goto(base + '/administration/api-keys');
    for (const key of [name + '-a', name + '-b']) {
        frame = await dialog(page, 'a:text-is("Create API Key")');
        await frame.fill(field('Key:'), key);
        await frame.check('text=Grant permission to trigger jobs externally');
        await save(frame, 'Save API Key');
    }
    await upload(page, base, name + '.otter', 'Log-Information "by the API";\n');
    await page.goto(base + '/jobs/templates/create?ScriptId=' + encodeURIComponent('Default::Script::' + name + '.otter'));
    await page.fill('input[type=text]', name);
    await page.fill(field('Servers:'), 'local');
    await page.keyboard.press('Enter');
    await Promise.all([page.waitForNavigation(), page.click('button:text("Create Job Template")')]);

    const usage = '.titled-container:has-text("Usage Restrictions") a:text-is("edit")';
    frame = await dialog(page, usage);
    await frame.uncheck('text=Allow creating jobs from API');
    const hidden = !await frame.isVisible(field('Restrict to API key:'));
    await frame.check('text=Allow creating jobs from API');
    check(hidden && await frame.isVisible(field('Restrict to API key:')), 'ticking "Allow creating jobs from API" shows "Restrict to API key"');
    await frame.fill(field('Restrict to API key:'), name + '-a');
    await save(frame, 'Save Details');
    await Promise.all([page.waitForNavigation(), page.click('a:text-matches("Force Save|Review Changes")')]);
    await Promise.all([page.waitForNavigation(), page.click('button:text-matches("Commit Changes")')]);
    await page.goto(base + '/jobs/templates/template?TemplateId=' + encodeURIComponent('Default::JobTemplate::' + name));
    frame = await dialog(page, usage);
    check(await frame.inputValue(field('Restrict to API key:')) === name + '-a', 'the restriction saves with its API key');

    const trigger = (key) => page.request.get(base + '/api/jobs/trigger?template=' + encodeURIComponent(name) + '&key=' + key);
    const taken = await trigger(name + '-a');
    const refused = await trigger(name + '-b');
    check(taken.status() === 200 && /^\d+$/.test(await taken.text()) && refused.status() === 403,
        'the job API takes the restricted key and refuses another');
});
