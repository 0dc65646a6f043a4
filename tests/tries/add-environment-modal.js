// Try: on /environments, Add Environment opens a modal dialog; saving closes it and the list shows
// the new environment; the same name again is refused with its message.  node add-environment-modal.js BASE
const { run, check } = require('./library-client');

run(async ({ page }, base) => {
    const name = 'Try-' + Date.now();
    await page.goto(base + '/environments');

    async function openDialog() {
        await page.click('a.button:text("Add Environment")');
        const frameElement = await page.waitForSelector('.ah-modal iframe');
        const frame = await frameElement.contentFrame();
        await frame.waitForSelector('input[type=text]');
        return frame;
    }

    let frame = await openDialog();
    check(await page.locator('.ah-modal').isVisible(), 'Add Environment opens a modal dialog');
    await frame.fill('input[type=text]', name);
    await Promise.all([page.waitForNavigation(), frame.click('button:text("Save Environment")')]);
    check(await page.locator('.ah-modal').count() === 0, 'saving closes the dialog');
    check(await page.locator(`table.descendant-environments :text("${name}")`).count() > 0, 'the list shows the new environment');

    frame = await openDialog();
    await frame.fill('input[type=text]', name);
    await frame.click('button:text("Save Environment")');
    await frame.waitForSelector('.validation-error', { timeout: 10000 });
    const message = await frame.textContent('.validation-error');
    check(/unique name/i.test(message), 'the same name again is refused with its message: ' + message.trim());
    check(await page.locator('.ah-modal').isVisible(), 'the dialog stays open on a refused name');

    await frame.click('a.button:text("Cancel")');
    check(await page.locator('.ah-modal').count() === 0, 'Cancel closes the dialog');
});
