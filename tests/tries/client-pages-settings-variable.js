// An advanced setting changed on /administration/all-settings shows changed after a reload; a
// variable made on /variables/edit is saved.
const { run } = require('./library-client');

run(async ({ page }, base) => {
    await page.goto(base + '/administration/all-settings');
    const name = 'Agents.PowerShellScanTimeout';
    const cell = page.locator(`td[data-setting="${name}"] input`);
    const value = String(100 + Date.now() % 900);
    await cell.fill(value);
    await cell.press('Tab');
    const row = page.locator('tr', { has: page.locator(`td[data-setting="${name}"]`) });
    await row.locator('a.save-setting').click();
    await row.locator('.saved').waitFor({ state: 'visible' });
    await page.reload();
    const after = await page.locator(`td[data-setting="${name}"] input`).inputValue();
    if (after !== value)
        throw new Error(`${name} is "${after}" after the reload, not "${value}"`);

    const variable = 'TryVariable' + Date.now();
    await page.goto(base + '/variables/edit');
    await page.fill('input[name=variableName]', variable);
    await page.fill('textarea[name=variableValue]', 'hello');
    await Promise.all([page.waitForNavigation(), page.click('text=Save Variable')]);
    await page.goto(base + '/variables');
    if (!(await page.content()).includes(variable))
        throw new Error(variable + ' is not listed on /variables');
});
