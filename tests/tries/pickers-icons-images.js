// Try: /log-in, /, /demo, /administration/logs and the 404 page load every image they name. The
// pickers of simple pages work (their controls include their scripts in OnPreRender): the group
// picker of Create User and the user picker of Edit Group, the role dependencies picker, and a
// recurring job's schedule (weekdays, time) and server targeting pickers save what is picked. The
// lists' icons can be seen and clicked: the run icon on /scripts opens the job dialog, a delete icon
// on /servers deletes; the breadcrumb is no bulleted list. Needs the service (start-behind.sh PORT
// DB service).  node pickers-icons-images.js BASE
const { run, check } = require('./library-client');
const fs = require('fs');
const os = require('os');
const path = require('path');

// Picks an entry of a select2 picker as a user does: opens it, types, chooses the match.
async function pick(frame, container, text) {
    await frame.click(container + ' .select2-choices');
    await frame.locator(container + ' .select2-input').pressSequentially(text);
    await frame.click(`.select2-drop-active .select2-result-selectable:has-text("${text}")`);
}

async function openDialog(page, link) {
    await page.click(link);
    return await (await page.waitForSelector('.ah-modal iframe')).contentFrame();
}

run(async ({ page, missing }, base) => {
    const id = Date.now().toString(36);
    const images = () => missing.filter((m) => /\.(png|svg|jpe?g|gif|ico)$/i.test(m));
    await page.goto(base + '/servers');
    if (await page.locator('button:text("Create Demo Infrastructure")').count())
        await Promise.all([page.waitForNavigation(), page.click('button:text("Create Demo Infrastructure")')]);
    const broken = [];
    for (const url of ['/log-in', '/', '/demo', '/administration/logs', '/no-such-page']) {
        await page.goto(base + url, { waitUntil: 'networkidle' });
        broken.push(...await page.$$eval('img', (all) => all.filter((i) => !i.complete || !i.naturalWidth).map((i) => i.src)));
    }
    check(images().length === 0 && broken.length === 0, '/log-in, /, /demo, /administration/logs and the 404 page load every image, none with 404' + [...images(), ...broken].map((m) => ' ' + m).join());

    await page.goto(base + '/administration/security/users');
    let frame = await openDialog(page, 'a:text("create user")');
    await frame.waitForSelector('.select2-container');
    check(true, 'Create User: the group picker is a select2 picker');
    await frame.locator('.slim-form-field:has-text("User name") input').fill('try-' + id);
    await frame.locator('.slim-form-field:has-text("Password") input').fill('Try-' + id);
    await frame.locator('.slim-form-field:has-text("Display name") input').fill('Try ' + id);
    await pick(frame, '.slim-form-field:has-text("Group membership")', 'Administrators');
    await Promise.all([page.waitForNavigation(), frame.click('button:text("Save")')]);
    await page.goto(base + '/administration/security/built-in/create-user?UserName=try-' + id);
    check(await page.locator('.select2-search-choice:has-text("Administrators")').count() === 1, 'the new user is in the group picked');

    await page.goto(base + '/administration/security/users');
    frame = await openDialog(page, 'a:text("Administrators") >> nth=0');
    await frame.waitForSelector('.select2-container');
    await frame.click('.select2-search-choice:has-text("try-' + id + '") .select2-search-choice-close');
    await Promise.all([page.waitForNavigation(), frame.click('button:text("Save")')]);
    await page.goto(base + '/administration/security/built-in/edit-group?GroupName=Administrators');
    check(await page.locator('.select2-search-choice:has-text("try-' + id + '")').count() === 0, 'Edit Group: the user taken out in its picker leaves the group');

    const roles = ['try-' + id + '-a', 'try-' + id + '-b'];
    for (const role of roles) {
        await page.goto(base + '/roles/edit');
        await page.fill('input[type=text]', role);
        await Promise.all([page.waitForNavigation(), page.click('button:text("Save")')]);
    }
    await page.goto(base + '/roles/role?ServerRoleName=' + roles[0]);
    frame = await openDialog(page, 'a:text("(change)")');
    await pick(frame, '', roles[1]);
    await Promise.all([page.waitForNavigation(), frame.click('button:text("Save")')]);
    check(await page.locator(`a:text("${roles[1]}")`).count() > 0, 'the role dependency picked is saved');

    const server = 'try-' + id;
    await page.goto(base + '/servers/edit/local');
    await page.fill('input[type=text]', server);
    await Promise.all([page.waitForNavigation(), page.click('button:text("Save")')]);
    const name = 'try-' + id + '.otter';
    const file = path.join(fs.mkdtempSync(path.join(os.tmpdir(), 'try-pickers-')), name);
    fs.writeFileSync(file, 'Log-Information "hello";\n');
    await page.goto(base + '/scripts/upload-scripts');
    await page.setInputFiles('.qq-upload-button input[type=file]', file);
    await page.click('#uploadFiles');
    await page.waitForSelector('.qq-upload-success', { timeout: 20000 });

    const job = 'Try job ' + id;
    await page.goto(base + '/jobs/create-job?Recurring=true&ScriptId=' + encodeURIComponent('Default::Script::' + name));
    await page.fill('input[placeholder^="Run"]', job);
    await page.selectOption('select:has(option[value=Weekly])', 'Weekly');
    await pick(page, '.slim-form-field:has-text("Run on weekdays")', 'Tuesday');
    await page.click('input[placeholder="e.g. 12:00 am"]');
    await page.click('.ui-timepicker-wrapper li:text-is("13:30")');
    check(await page.inputValue('input[placeholder="e.g. 12:00 am"]') === '13:30', 'the time picker sets the time picked');
    await page.selectOption('select:has(option[value=TargetSpecificServer])', 'TargetSpecificServer');
    await pick(page, '.slim-form-field:has-text("Servers:")', server);
    await Promise.all([page.waitForNavigation(), page.click('button:text("Create Job")')]);
    await page.goto(base + '/jobs/upcoming-and-recurring');
    frame = await openDialog(page, `a:text("${job}")`);
    await frame.waitForSelector('.select2-container');
    check(await frame.locator('.slim-form-field:has-text("Run on weekdays") .select2-search-choice:has-text("Tuesday")').count() === 1, 'the recurring job keeps the weekday picked');
    check(await frame.inputValue('input[placeholder="e.g. 12:00 am"]') === '13:30', 'and the time picked');
    check(await frame.locator(`.slim-form-field:has-text("Servers:") .select2-search-choice:has-text("${server}")`).count() === 1, 'and the server picked');

    await page.goto(base + '/scripts');
    const run = page.locator(`tr:has-text("${name}") a.icon.run`);
    check((await run.boundingBox()).width === 16, 'the run icon of a script is 16 pixels wide');
    frame = await openDialog(page, `tr:has-text("${name}") a.icon.run`);
    await frame.click('a:has-text("Run as Ad-hoc Job")');
    await frame.waitForSelector('button:text("Create Job")');
    check(true, 'the run icon on /scripts opens the job dialog');

    await page.goto(base + '/servers?Count=all');
    frame = await openDialog(page, `tr:has-text("${server}") a.icon.delete`);
    await frame.click('button:text("Delete Server")');
    await page.waitForSelector(`tr:has-text("${server}")`, { state: 'detached' });
    check(true, 'a delete icon on /servers deletes its server');

    await page.goto(base + '/administration/api-keys');
    check(await page.$eval('ul.breadcrumb', (e) => getComputedStyle(e).listStyleType) === 'none', 'the breadcrumb has no bullets');
});
