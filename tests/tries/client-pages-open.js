// Each page below, with its client template or script, opens with no script error and
// binds its view model or starts its script.
const { run } = require('./library-client');

const pages = [
    ['/administration/all-settings', '.advanced-settings tbody tr'],
    ['/administration/service-status', '.service-monitor .service-status'],
    ['/administration/high-availability/configure?HighAvailability=Y', '.change-availability b'],
    ['/administration/extensions/install/status', '.install-extensions-status'],
    ['/variables/edit', '.create-or-edit-variable input[type=hidden][name]'],
    ['/scripts/upload-scripts', '.qq-uploader'],
    ['/reference/operations', '.doc-item-link'],
    ['/administration/licensing/activate', '#ctlStatusImg'],
    ['/administration/database/import', '#btn-import-button'],
    ['/administration/security/tasks/edit', '.role-task-container'],
    ['/administration/security/external/configure-saml-azure-ad', '#btnStep1OfTheNext'],
    ['/administration/security/external/configure-saml-ping-id', '#btnStep1OfTheNext'],
    ['/demo/ahterm?ServerName=try', '.ahterm-input']
];

run(async ({ page }, base) => {
    for (const [url, selector] of pages) {
        const response = await page.goto(base + url);
        if (response.status() !== 200)
            throw new Error(url + ' answered ' + response.status());
        await page.waitForSelector(selector, { state: 'attached', timeout: 10000 });
    }
});
