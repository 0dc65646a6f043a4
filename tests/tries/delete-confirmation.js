// Try: "Delete All Logged Messages" on /administration/logs asks for confirmation: dismissed, nothing
// is posted; accepted, inedojq_actionhyperlink posts to its AJAX method and the log list is rendered
// again, empty.  node delete-confirmation.js BASE
const { run, check } = require('./library-client');

run(async ({ page }, base) => {
    await page.goto(base + '/administration/fake-error');
    await page.goto(base + '/administration/logs');
    const rows = () => page.locator('table tbody tr:has(td a)').count();
    check(await rows() > 0, 'the log lists at least one message');

    const posts = [];
    page.on('request', (r) => { if (r.method() === 'POST' && r.url().includes('/0x44/') && r.url().includes('DeleteAllMessages')) posts.push(r); });

    page.once('dialog', (d) => d.dismiss());
    await page.click('a:text("Delete All Logged Messages")');
    await page.waitForTimeout(500);
    check(posts.length === 0, 'dismissing the confirmation posts nothing');
    check(await rows() > 0, 'and the messages stay');

    let message = '';
    page.once('dialog', (d) => { message = d.message(); d.accept(); });
    await Promise.all([
        page.waitForResponse((r) => r.request().headers()['ah-partialrender'] !== undefined),
        page.click('a:text("Delete All Logged Messages")'),
    ]);
    check(/delete all messages/i.test(message), 'the confirmation asks: ' + message.split('\n')[0]);
    check(posts.length === 1 && posts[0].url().includes('/0x44/'), 'accepting posts to the AJAX method');
    await page.waitForFunction(() => !document.querySelector('table tbody tr td a[href*="log"]'));
    check(await rows() === 0, 'the log list is rendered again without its messages');
    check(page.url().endsWith('/administration/logs'), 'the page stays where it was');
});
