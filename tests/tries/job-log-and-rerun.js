// A job whose script logs a warning inside a nested block shows every log line once on its execution
// details page; rerunning that ad-hoc job and a job template's job from /jobs/history opens its dialog and
// runs it again. Needs the service (start-behind.sh PORT DB service); the template targets the server
// localhost, which it adds when it is missing.
const { run, check, upload } = require('./library-client');

run(async ({ page }, base) => {
    const name = 'try-jobs-' + Date.now();
    await upload(page, base, name + '.otter', 'Log-Information "first line";\n# Nested block\n{\n    Log-Information "inner line";\n    Log-Warning "inner warning";\n}\nLog-Information "last line";\n');
    const scriptId = encodeURIComponent('Default::Script::' + name + '.otter');

    async function runJob(url, button, targeting) {
        await page.goto(base + url);
        if (targeting)
            await page.selectOption('select:has(option[value=None])', 'None');
        await Promise.all([page.waitForURL(/execution-in-progress/, { timeout: 20000 }), page.click('button:text-is("' + button + '")')]);
        await page.waitForURL(/execution-details/, { timeout: 60000 });
    }
    await runJob('/jobs/create-job?ScriptId=' + scriptId + '&Recurring=false', 'Create Job', true);
    await page.waitForSelector('.execution-log .log-text:has-text("inner warning")', { timeout: 20000 });
    await page.check('text=Show debug messages');
    const lines = await page.$$eval('.execution-log .log-text', (es) => es.map((e) => e.textContent));
    for (const line of ['Beginning execution run...', 'first line', 'inner line', 'inner warning', 'last line', 'Execution run succeeded with warnings.'])
        check(lines.includes(line), `"${line}" shown`);
    check(new Set(lines).size === lines.length, 'every log line shown once: ' + lines.join(' | '));

    await page.goto(base + '/servers');
    if (await page.locator('a:text-is("localhost")').count() === 0) {
        await page.goto(base + '/servers/edit/local');
        await Promise.all([page.waitForNavigation(), page.click('text=Save')]);
    }
    await page.goto(base + '/jobs/templates/create?ScriptId=' + scriptId);
    await page.fill('input[type=text]', name);
    const servers = '.slim-form-field:has(.label:text-is("Servers:"))';
    if (await page.locator(servers + ' .select2-search-choice:has-text("localhost")').count() === 0) {
        await page.fill(servers + ' .select2-input', 'localhost');
        await page.keyboard.press('Enter');
    }
    await Promise.all([page.waitForNavigation(), page.click('button:text("Create Job Template")')]);
    await runJob('/jobs/from-template?JobTemplateId=' + encodeURIComponent('Default::JobTemplate::' + name), 'Create Job');

    for (const title of ['Rerun ad-hoc job...', 'Rerun job template...']) {
        await page.goto(base + '/jobs/history');
        // Clicked by script, so the click does not depend on the run icon's drawn size.
        await page.locator(`a[title="${title}"]`).first().evaluate((a) => a.click());
        const frame = await (await page.waitForSelector('.ah-modal iframe', { timeout: 10000 })).contentFrame();
        await frame.waitForSelector('button:text-is("Rerun Job")', { timeout: 10000 });
        check(await page.locator('.ah-modal').isVisible(), `"${title}" opens its dialog`);
        await Promise.all([page.waitForURL(/execution-in-progress/, { timeout: 20000 }), frame.click('button:text-is("Rerun Job")')]);
        await page.waitForURL(/execution-details/, { timeout: 60000 });
        check(await page.locator('.execution-log .log-text:has-text("inner warning")').count() === 1, 'Rerun Job runs it again');
    }
});
