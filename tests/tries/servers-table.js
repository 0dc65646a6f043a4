// Try: a server added through the Add Server dialog takes the page to its details; the Count and search filters limit the table (the page's paging), rows come sorted by
// name, bulk edit passes the ticked rows to its dialog; on /administration/database/tables the
// table orders by a clicked column through the page callback.  node servers-table.js BASE
const { run, check } = require('./library-client');

run(async ({ context, page }, base) => {
    const prefix = 'try' + Date.now().toString(36);
    await page.goto(base + '/servers');

    await page.click('a:text("Add Server")');
    let frame = await (await page.waitForSelector('.ah-modal iframe')).contentFrame();
    await frame.click('a[href="/servers/edit/local"]');
    await frame.waitForSelector('button:text("Save")');
    await frame.fill('input[type=text]', prefix + '-00');
    await Promise.all([page.waitForNavigation({ url: /\/servers\/details/ }), frame.click('button:text("Save")')]);
    check(page.url().includes('ServerName=' + prefix + '-00'), 'Add Server saves, closes and goes to the new server');

    const other = await context.newPage();
    for (let i = 26; i >= 1; i--) {
        await other.goto(base + '/servers/edit/local');
        await other.fill('input[type=text]', `${prefix}-${String(i).padStart(2, '0')}`);
        await Promise.all([other.waitForNavigation(), other.click('button:text("Save")')]);
    }
    await other.close();

    await page.goto(base + '/servers?Count=all&SearchTerm=' + prefix);
    const names = (await page.locator('#tblServers tbody tr td:first-child').allTextContents())
        .map((t) => t.trim()).filter((t) => t.startsWith(prefix));
    check(names.length === 27, 'all 27 servers listed');
    check(names.join() === [...names].sort().join(), 'rows are sorted by name');

    const rows = () => page.locator('#tblServers tbody tr').count();
    const count = page.locator('select', { has: page.locator('option', { hasText: /^25$/ }) });
    await count.selectOption('25');
    await page.waitForFunction(() => document.querySelectorAll('#tblServers tbody tr').length === 25);
    check(page.url().includes('Count=25'), 'Count 25 goes into the query string');
    check(await rows() === 25, 'Count 25 shows 25 rows');
    await count.selectOption('50');
    await page.waitForFunction(() => document.querySelectorAll('#tblServers tbody tr').length === 27);
    check(await rows() === 27, 'Count 50 shows all 27 rows');

    await page.fill('input[type=text]', prefix + '-1');
    await page.press('input[type=text]', 'Enter');
    await page.waitForFunction((p) => document.querySelectorAll('#tblServers tbody tr').length === 10, prefix);
    check(page.url().includes('SearchTerm=' + prefix + '-1'), 'the search goes into the query string');
    check(await rows() === 10, 'the search shows the 10 matching servers');

    await page.goto(base + '/servers?BulkEdit=True&Count=all&SearchTerm=' + prefix);
    const boxes = page.locator('#tblServers tbody input[type=checkbox]');
    await boxes.nth(0).check();
    await boxes.nth(1).check();
    const values = await page.evaluate(() => AhTable.GetValues('tblServers'));
    check(/^\d+,\d+$/.test(values), 'AhTable.GetValues gives the ticked rows: ' + values);
    await page.click('a:text("Delete selected")');
    const dialog = await page.waitForSelector('.ah-modal iframe');
    check((await dialog.getAttribute('src')).includes('Values=' + values.replace(',', '%2C')) || (await dialog.getAttribute('src')).includes('Values=' + values), 'Delete selected opens its dialog with the ticked rows');
    await page.click('.ah-modal-close');

    await page.goto(base + '/administration/database/tables');
    const tables = page.locator('.ah-table');
    await page.waitForSelector('.ah-table tbody tr td');
    const firstColumn = async () => (await tables.locator('tbody tr td:first-child').allTextContents()).map((t) => t.trim());
    const byName = await firstColumn();
    check(byName.length > 5, 'the tables list loads its rows through the page callback');
    await page.click('.ah-table th:text("Name")');
    await page.waitForSelector('.ah-table th.asc');
    await page.click('.ah-table th:text("Name")');
    await page.waitForSelector('.ah-table th.desc');
    await page.waitForFunction((first) => document.querySelector('.ah-table tbody tr td').textContent.trim() !== first, byName[0]);
    const descending = await firstColumn();
    check(descending.join() === [...byName].reverse().join(), 'clicking Name twice orders the rows descending');
    await page.click('.ah-table th:text("Rows")');
    await page.waitForSelector('.ah-table th.asc:text("Rows")');
    await page.waitForFunction(() => !document.querySelector('.ah-table.loading'));
    const counts = (await tables.locator('tbody tr td:nth-child(2)').allTextContents()).map((t) => parseInt(t.replace(/\D/g, ''), 10) || 0);
    check(counts.join() === [...counts].sort((a, b) => a - b).join(), 'clicking Rows orders the rows by row count');
});
