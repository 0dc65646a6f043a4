// Try, against the service started plainly with no licence key and ServiceUrls.LicenseActivation set to
// stubs/VendorServices: the calls of pages that need no licence answer. The notification bar's call fills
// the bar; Advanced Settings saves a setting that is still there after a reload; Activate reaches the stand-in and shows its refusal; /jobs and a
// licensed page's call still go to the licensing page.  node unlicensed-calls.js BASE
const { run, check } = require('./library-client');

run(async ({ page }, base) => {
    const input = 'td[data-setting="Agents.PowerShellScanTimeout"] input';
    await page.goto(base + '/administration/all-settings');
    check(await page.waitForSelector('#notification-bar-wrapper #notifications', { state: 'attached' }), 'the notification bar\'s call answers its notifications');
    const value = String(Number(await page.inputValue(input)) + 1);
    await page.fill(input, value);
    await page.press(input, 'Tab');
    const [change] = await Promise.all([
        page.waitForResponse((r) => r.url().endsWith('/ChangeSetting')),
        page.click('tr:has(' + input + ') a.save-setting'),
    ]);
    check(change.status() === 200 && await change.text() === 'true', 'the ChangeSetting call answers ' + change.status());
    await page.waitForSelector('tr:has(' + input + ') .saved:visible');
    await page.reload();
    check(await page.inputValue(input) === value, 'the setting is ' + value + ' after a reload');

    const [activate] = await Promise.all([
        page.waitForResponse((r) => r.url().endsWith('/ActivateAsync')),
        page.goto(base + '/administration/licensing/activate'),
    ]);
    check(activate.status() === 200 && await activate.text() === 'false', 'the ActivateAsync call answers ' + activate.status());
    await page.waitForFunction(() => !/Activating/.test(document.querySelector('#ctlStatusImg').textContent));
    const status = await page.textContent('#ctlStatusImg');
    check(/could not be activated automatically/.test(status), 'the page shows the refusal: ' + status.trim());

    await page.goto(base + '/jobs');
    check(page.url().endsWith('/administration/licensing'), '/jobs goes to licensing');
    const export_ = await page.request.get(base + '/0x44/Otter.WebApplication/Privobex.Otter.WebApplication.Pages.Administration.Database.ExportDatabasePage/ExportDatabaseAsync', { maxRedirects: 0 });
    check(export_.headers()['location'] === '/administration/licensing', 'a licensed page\'s call goes to licensing');
});
