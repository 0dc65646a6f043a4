// Try: the navigation's drop-down menus open, and /, /servers, /environments and /administration
// load with no script error.  node navigation-menus.js BASE
const { run, check } = require('./library-client');

run(async ({ page }, base) => {
    for (const url of ['/', '/servers', '/environments', '/administration']) {
        const response = await page.goto(base + url);
        check(response.status() === 200, `${url} answers 200`);
        await page.waitForLoadState('networkidle');
    }

    const adminMenu = page.locator('li.navigation-dropdown.admin > ul');
    check(!(await adminMenu.isVisible()), 'the administration menu starts closed');
    await page.click('li.navigation-dropdown.admin > a');
    check(await adminMenu.isVisible(), 'the administration menu opens');
    await page.click('li.navigation-dropdown.user > a');
    check(await page.locator('li.navigation-dropdown.user > ul').isVisible(), 'the user menu opens');
    await page.click('li.navigation-dropdown.user a:text("Preferences")');
    await page.waitForSelector('.ah-modal iframe');
    check(await page.locator('.ah-modal').isVisible(), 'Preferences opens in a modal dialog');
});
