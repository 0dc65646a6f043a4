// Try, against the service started plainly with no licence key: with a key entered that is not valid, the home
// page's internet check is written with an id and its call is made.  node unlicensed-home-internet-check.js BASE
const { run, check } = require('./library-client');

run(async ({ page }, base) => {
    await page.goto(base + '/administration/licensing');
    await page.click('a[href="/administration/licensing/change-license-key"]');
    const frame = await (await page.waitForSelector('iframe')).contentFrame();
    await frame.fill('input[type=text]', 'not-a-licence-key');
    await Promise.all([page.waitForNavigation(), frame.click('button:text("Save")')]);

    const [call, home] = await Promise.all([
        page.waitForRequest((r) => r.url().endsWith('/CheckForInternet')),
        page.goto(base + '/'),
    ]);
    const id = (await home.text()).match(/<div id="([^"]*)"><span[^>]*>Checking for internet access/)[1];
    check(id && call, 'the internet check has the id ' + id + ' and its call is made');
});
