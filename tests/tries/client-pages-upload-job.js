// A script uploaded through /scripts/upload-scripts into a folder runs as a job
// from /jobs/create-job: the in-progress page shows its live log, then the execution
// details page shows its log. Needs the service (start-behind.sh PORT DB service).
const { run, upload } = require('./library-client');

run(async ({ page }, base) => {
    const name = 'try-' + Date.now() + '.otter';
    await upload(page, base, name, 'Log-Information "hello from ' + name + '";\n', 'tries');

    await page.goto(base + '/jobs/create-job?ScriptId=' + encodeURIComponent('Default::Script::tries/' + name) + '&Recurring=false');
    await page.selectOption('select:has(option[value=None])', 'None');
    await Promise.all([
        page.waitForURL(/execution-in-progress/, { timeout: 20000 }),
        page.click('text=Create Job')
    ]);
    await page.waitForSelector('.live-log div:has-text("hello from ' + name + '")', { timeout: 60000 });
    await page.waitForURL(/execution-details/, { timeout: 60000 });
    await page.click('.execution-log a.scope-name:has-text("Execution")');
    await page.waitForSelector('.execution-log .log-text:has-text("hello from ' + name + '")', { timeout: 20000 });
});
