// Shared by the client-page tries: a headless Chromium signed in as Admin/Admin, collecting the
// page's script errors.
const { chromium } = require('playwright-core');
const fs = require('fs');
const os = require('os');
const path = require('path');

async function signIn(base) {
    const profile = fs.mkdtempSync(path.join(os.tmpdir(), 'try-profile-'));
    const context = await chromium.launchPersistentContext(profile, {
        executablePath: '/usr/bin/chromium',
        headless: true,
        args: ['--headless', '--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run',
            '--disable-background-networking', '--disable-component-update', '--disable-sync']
    });
    const page = context.pages()[0] || await context.newPage();
    const errors = [];
    page.on('pageerror', e => errors.push(page.url() + ': ' + e.message));
    page.on('dialog', d => d.accept());
    await page.goto(base + '/log-in');
    await page.fill('#proget-login-user', 'Admin');
    await page.fill('#proget-login-password', 'Admin');
    await Promise.all([page.waitForNavigation(), page.click('#proget-login-button')]);
    return { context, page, errors };
}

// Script errors fail the try on the pages it is about (ownPages); on the other pages it passes
// through they are only reported.
async function run(name, body, ownPages) {
    const base = (process.argv[2] || 'http://127.0.0.1:8000').replace(/\/$/, '');
    let session;
    try {
        session = await signIn(base);
        await body(base, session.page, session);
        const own = session.errors.filter(e => !ownPages || ownPages.test(e));
        session.errors.filter(e => !own.includes(e)).forEach(e => console.log('note: script error on another page: ' + e));
        if (own.length)
            throw new Error('script errors:\n' + own.join('\n'));
        console.log(name + ': ok');
    } catch (e) {
        console.error(name + ': FAILED: ' + (e.stack || e));
        process.exitCode = 1;
    } finally {
        if (session)
            await session.context.close();
    }
}

module.exports = { run };
