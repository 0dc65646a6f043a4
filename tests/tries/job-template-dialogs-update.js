// On a job template's page, what a dialog saves shows in its section as soon as the dialog closes, together
// with the unsaved-changes box; Undo Changes takes both away, deleting a variable removes its row, leaving
// with unsaved changes asks first, and Commit Changes saves without asking. Needs start-behind.sh PORT DB.
const { run, check, upload, dialog, closeDialog } = require('./library-client');

run(async ({ page }, base) => {
    const name = 'try-tpl-' + Date.now();
    const field = (label) => `.slim-form-field:has(.label:text-is("${label}")) :is(input[type=text],input:not([type]),textarea)`;
    const section = (title) => `.titled-container:has-text("${title}")`;
    const text = async (title) => page.textContent(section(title));
    const unsaved = async () => (await page.$$('[data-unsaved] :text("There are unsaved changes")')).length > 0
        && await page.isVisible('a:text("Review Changes")') && await page.isVisible('button:text-is("Commit Changes")');
    const asked = [];
    page.on('dialog', (d) => {
        asked.push(d.type());
        return d.type() === 'beforeunload' ? d.dismiss() : d.accept();
    });
    // Waits up to five seconds for what a partial render brings.
    async function until(condition) {
        for (let i = 0; i < 50 && !await condition(); i++)
            await page.waitForTimeout(100);
        return condition();
    }

    await page.goto(base + '/servers/edit/local');
    await page.fill('input[type=text]', name);
    await Promise.all([page.waitForNavigation(), page.click('button:text("Save")')]);
    await upload(page, base, name + '.otter', 'Log-Information "hello $Greeting";\n');
    await page.goto(base + '/jobs/templates/create?ScriptId=' + encodeURIComponent('Default::Script::' + name + '.otter'));
    await page.fill('input[type=text]', name);
    await page.fill('.slim-form-field:has(.label:text-is("Servers:")) input', name);
    await page.keyboard.press('Enter');
    await Promise.all([page.waitForNavigation(), page.click('button:text("Create Job Template")')]);
    const url = page.url();
    check(!await unsaved(), 'a new valid template shows no unsaved-changes box');

    let frame = await dialog(page, `${section('Job Template Details')} >> a:text-is("edit details")`);
    await frame.fill(field('Description:'), 'described in h6');
    await closeDialog(page, frame, 'Save Details');
    check(await until(async () => (await text('Job Template Details')).includes('described in h6') && await unsaved()),
        'edit details: the description and the unsaved-changes box show as the dialog closes');

    frame = await dialog(page, `${section('Usage Restrictions')} >> a:text-is("edit")`);
    await frame.check('text=Allow creating jobs from API');
    await closeDialog(page, frame, 'Save Details');
    check(await until(async () => (await text('Usage Restrictions')).includes('API (any token)')), 'usage restrictions: the API use shows as the dialog closes');

    frame = await dialog(page, `${section('Template Variables')} >> a:text-is("add")`);
    await frame.fill(field('Name:'), 'Greeting');
    await closeDialog(page, frame, 'Save Variable');
    check(await until(() => page.isVisible('#template-variables a:text-is("Greeting")')), 'add variable: its row shows as the dialog closes');

    await page.click('a.icon.delete');
    check(await until(async () => !await page.isVisible('#template-variables a:text-is("Greeting")')), 'deleting the variable removes its row');

    await page.click('a:text-is("Job Templates")', { noWaitAfter: true });
    await page.waitForTimeout(1000);
    check(asked.includes('beforeunload') && page.url() === url, 'leaving with unsaved changes asks first, and staying stays');

    asked.length = 0;
    await page.click('a:text-is("Undo Changes")');
    check(await until(async () => asked.includes('confirm') && !(await text('Job Template Details')).includes('described in h6')
        && !(await text('Usage Restrictions')).includes('API') && !await unsaved() && !await page.$('[data-unsaved]')),
        'Undo Changes takes the changes and the unsaved-changes box away');

    frame = await dialog(page, `${section('Job Template Details')} >> a:text-is("edit details")`);
    await frame.fill(field('Description:'), 'committed in h6');
    await closeDialog(page, frame, 'Save Details');
    asked.length = 0;
    await Promise.all([page.waitForNavigation(), page.click('button:text-is("Commit Changes")')]);
    await page.goto(url);
    check(!asked.includes('beforeunload') && (await text('Job Template Details')).includes('committed in h6') && !await unsaved(),
        'Commit Changes saves the template without asking to leave');
});
