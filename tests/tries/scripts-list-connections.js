// Loading the /scripts list (its rows come in the table's later callback) twelve times leaves no database
// connection of the application idle in transaction, and a job created afterwards still runs. Needs the
// service (start-behind.sh PORT DB service) and the database name: node scripts-list-connections.js URL DB
const { execFileSync } = require('child_process');
const { run, check, upload } = require('./library-client');

run(async ({ page }, base) => {
    const name = 'try-list-' + Date.now() + '.otter';
    await upload(page, base, name, 'Log-Information "after the list";\n');
    for (let i = 0; i < 12; i++) {
        await page.goto(base + '/scripts');
        await page.waitForSelector(`.ah-table a:text-is("${name}")`, { timeout: 20000 });
    }
    const sql = "select count(*) from pg_stat_activity where datname = current_database() and state = 'idle in transaction'";
    const open = execFileSync('psql', ['-h', '127.0.0.1', '-U', 'otter', '-d', process.argv[3], '-tAc', sql], { env: { ...process.env, PGPASSWORD: 'otter' } }).toString().trim();
    check(open === '0', 'twelve loads of the list leave no connection idle in transaction: ' + open);

    await page.goto(base + '/jobs/create-job?ScriptId=' + encodeURIComponent('Default::Script::' + name) + '&Recurring=false');
    await page.selectOption('select:has(option[value=None])', 'None');
    await Promise.all([page.waitForURL(/execution-in-progress/, { timeout: 20000 }), page.click('button:text-is("Create Job")')]);
    await page.waitForURL(/execution-details/, { timeout: 60000 });
    await page.waitForSelector('.execution-log .log-text:has-text("Execution run succeeded.")', { timeout: 20000 });
    check(true, 'a job created afterwards runs and succeeds');
});
