// On /jobs, Create Folder makes a folder of job templates that the list shows; in the folder, Edit Folder
// changes its description and Delete Folder removes it from the list.
// node tests/tries/job-template-folder.js http://127.0.0.1:PORT
const { run, check } = require('./library-client');

run(async ({ page }, base) => {
    const name = 'try-folder-' + Date.now();
    const folderLink = `a:text("${name}")`;
    const field = (label) => `.slim-form-field:has(.label:text-is("${label}")) input`;
    async function dialog(link) {
        await page.click(`a:text-is("${link}")`);
        return (await page.waitForSelector('.ah-modal iframe')).contentFrame();
    }

    await page.goto(base + '/jobs');
    let frame = await dialog('Create Folder');
    await frame.fill(field('Folder Name:'), name);
    await frame.fill(field('Description:'), 'made by the try');
    await Promise.all([page.waitForNavigation(), frame.click('button:text("Create Folder")')]);
    await page.waitForSelector(folderLink);
    check(/made by the try/.test(await page.textContent(`tr:has(${folderLink})`)), 'Create Folder adds the folder to the list, with its description');

    await Promise.all([page.waitForNavigation(), page.click(folderLink)]);
    frame = await dialog('Edit Folder');
    await frame.waitForSelector(field('Description:'));
    await frame.fill(field('Description:'), 'changed by the try');
    await frame.click('button:text("Save Changes")');
    await page.waitForSelector('.ah-modal', { state: 'detached' });
    frame = await dialog('Edit Folder');
    await frame.waitForSelector(field('Description:'));
    check(await frame.inputValue(field('Description:')) === 'changed by the try', 'Edit Folder saves the description');
    await frame.click('a.button:text("Cancel"), a.button:text("Close")');

    frame = await dialog('Delete Folder');
    await Promise.all([page.waitForNavigation(), frame.click('button:text("Delete Folder")')]);
    await page.waitForSelector('table tbody tr');
    check(page.url().replace(/\/$/, '').endsWith('/jobs') && await page.locator(folderLink).count() === 0, 'Delete Folder returns to /jobs without the folder');
});
