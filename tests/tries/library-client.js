// Shared by the client-resource tries: a headless Chromium signed in as Admin, collecting the
// script errors and failed resource loads of every page it opens.
const { chromium } = require('playwright-core');
const fs = require('fs');
const os = require('os');
const path = require('path');

async function start(base) {
    const userDataDir = fs.mkdtempSync(path.join(os.tmpdir(), 'otter-try-'));
    const context = await chromium.launchPersistentContext(userDataDir, {
        executablePath: '/usr/bin/chromium',
        headless: true,
        args: ['--headless', '--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run',
            '--disable-background-networking', '--disable-component-update', '--disable-sync'],
    });
    const errors = [];
    const missing = [];
    const watch = (page) => {
        page.on('pageerror', (e) => errors.push(`${page.url()}: ${e.message}`));
        page.on('console', (m) => {
            if (m.type() === 'error' && !m.text().startsWith('Failed to load resource'))
                errors.push(`${page.url()}: ${m.text()}`);
        });
        page.on('response', (r) => {
            if (r.status() >= 400)
                missing.push(`${r.status()} ${new URL(r.url()).pathname}`);
        });
    };
    context.on('page', watch);
    const page = context.pages()[0] || await context.newPage();
    watch(page);

    await page.goto(base + '/log-in');
    await page.fill('#proget-login-user', 'Admin');
    await page.fill('#proget-login-password', 'Admin');
    await Promise.all([page.waitForNavigation(), page.click('#proget-login-button')]);
    if (page.url().includes('/log-in'))
        throw new Error('could not sign in as Admin');

    return {
        context,
        page,
        errors,
        missing,
        // The library's scripts and stylesheets (/resources/, /controls/_ToPrivobexLib/) must all be
        // served; other images may be missing.
        missingOwn: () => missing.filter((m) => / \/(resources|controls\/_toprivobexlib)\/.*\.(js|css)$/i.test(m)),
    };
}

// Uploads a file of that name and text on /scripts/upload-scripts, into the folder if one is given; returns its
// local path.
async function upload(page, base, name, text, folder) {
    const file = path.join(fs.mkdtempSync(path.join(os.tmpdir(), 'otter-upload-')), name);
    fs.writeFileSync(file, text);
    await page.goto(base + '/scripts/upload-scripts');
    if (folder)
        await page.fill('#txtSubdirectory', folder);
    await page.setInputFiles('.qq-upload-button input[type=file]', file);
    await page.click('#uploadFiles');
    await page.waitForSelector('.qq-upload-success', { timeout: 20000 });
    return file;
}

// Opens the modal dialog of the link that the selector finds; returns its frame once its buttons show.
async function dialog(page, link) {
    await page.click(link);
    const frame = await (await page.waitForSelector('.ah-modal iframe')).contentFrame();
    await frame.waitForSelector('.action-button-container');
    return frame;
}

// Clicks the dialog's button of that text and waits for the dialog to close.
async function closeDialog(page, frame, button) {
    await frame.click(`button:text-is("${button}")`);
    await page.waitForSelector('.ah-modal', { state: 'detached' });
}

function check(condition, message) {
    if (!condition)
        throw new Error(message);
    console.log('ok - ' + message);
}

// Runs a try: prints the failure and exits non-zero, or reports the script errors and missing
// library resources it met.
function run(flow) {
    const base = (process.argv[2] || 'http://127.0.0.1:8622').replace(/\/$/, '');
    let browser;
    (async () => {
        browser = await start(base);
        await flow(browser, base);
        if (browser.missing.length)
            console.log('not found (other resources): ' + [...new Set(browser.missing)].join(', '));
        check(browser.errors.length === 0, 'no script error' + (browser.errors.length ? ': ' + browser.errors.join(' | ') : ''));
        check(browser.missingOwn().length === 0, 'every library resource served' + (browser.missingOwn().length ? ': ' + [...new Set(browser.missingOwn())].join(', ') : ''));
        await browser.context.close();
    })().catch(async (e) => {
        console.error('FAILED: ' + e.message);
        if (browser)
            await browser.context.close();
        process.exit(1);
    });
}

module.exports = { run, check, upload, dialog, closeDialog };
