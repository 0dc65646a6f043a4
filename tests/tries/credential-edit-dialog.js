// Try: on /secure-credentials the Edit dialog of a Username & Password and of a Private Key credential
// with a stored secret opens with no script error, its secret box saying "unchanged"; saving with it
// left so keeps the secret, typing a new one changes it.  node credential-edit-dialog.js BASE
const { run, check } = require('./library-client');

run(async ({ page, errors }, base) => {
    const stamp = Date.now();
    const box = (frame, label) => frame.locator(`.slim-form-field:has(.label:text-is("${label}")) .content :is(input, textarea)`).first();

    async function dialog(open) {
        await page.goto(base + '/secure-credentials');
        await page.click(open);
        const frame = await (await page.waitForSelector('.ah-modal iframe')).contentFrame();
        await frame.waitForLoadState('load');
        return frame;
    }
    async function save(frame) {
        await frame.click('button:text("Save Credential")');
        await page.waitForSelector('.ah-modal', { state: 'detached', timeout: 15000 });
    }
    async function secret(name, label) {
        await page.goto(base + '/secure-credentials');
        const href = await page.getAttribute(`a:text-is("${name}")`, 'href');
        await page.goto(base + href.replace('/edit?', '/view?'));
        return (await page.textContent(`.slim-form-field:has(.label:text-is("${label}:")) .content`)).trim();
    }
    async function create(type, values) {
        const frame = await dialog('a.button:text("Create Secure Credential")');
        await frame.click(`a[title="${type}"]`);
        await frame.waitForSelector('button:text("Save Credential")');
        for (const [label, value] of values)
            await box(frame, label).fill(value);
        await save(frame);
    }
    async function edit(name, label, value) {
        const before = errors.length;
        const frame = await dialog(`a:text-is("${name}")`);
        check(errors.length === before, `the Edit dialog of ${name} opens with no script error` + (errors.length > before ? ': ' + errors.slice(before).join(' | ') : ''));
        check(await box(frame, label).getAttribute('placeholder') === 'unchanged', `its ${label} box says "unchanged"`);
        if (value !== undefined)
            await box(frame, label).fill(value);
        await save(frame);
    }

    const password = 'Pw-' + stamp, key = '-----BEGIN KEY-----\nk' + stamp + '\n-----END KEY-----';
    for (const [type, name, label, first, created] of [
        ['Username & Password', 'TryPw' + stamp, 'Password', password, [['Credential name:', 'TryPw' + stamp], ['User name:', 'u'], ['Password:', password]]],
        ['Private Key', 'TryKey' + stamp, 'Private key', key, [['Credential name:', 'TryKey' + stamp], ['User name:', 'u'], ['Private key:', key]]],
    ]) {
        await create(type, created);
        check(await secret(name, label) === first, `${type}: the new credential keeps its secret`);
        await edit(name, label + ':');
        check(await secret(name, label) === first, `${type}: saving with "unchanged" keeps the secret`);
        await edit(name, label + ':', 'New-' + stamp);
        check(await secret(name, label) === 'New-' + stamp, `${type}: typing a new secret changes it`);
    }
});
