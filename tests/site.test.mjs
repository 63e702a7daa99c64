// Starts the site with its own start command and uses the page in Debian's Chromium.
import { test, before, after } from 'node:test';
import assert from 'node:assert/strict';
import { spawn } from 'node:child_process';
import { once } from 'node:events';
import { chromium } from 'playwright-core';

const port = process.env.PORT || '8080';
const url = `http://127.0.0.1:${port}/`;
let site, browser;

before(async () => {
    site = spawn(new URL('../002_JalrivoWebTest/start', import.meta.url).pathname, { env: { ...process.env, PORT: port }, stdio: ['ignore', 'ignore', 'inherit'] });
    for (let tries = 0; !(await fetch(url).then(r => r.ok, () => false)); tries++) {
        assert.ok(tries < 180, 'the site did not start');
        await new Promise(resolve => setTimeout(resolve, 1000));
    }
    browser = await chromium.launch({
        executablePath: '/usr/bin/chromium',
        args: ['--no-sandbox', '--disable-gpu', '--disable-background-networking', '--disable-component-update', '--disable-sync']
    });
});

after(async () => {
    await browser?.close();
    site.kill();
    await once(site, 'exit');
});

async function open() {
    const page = await browser.newPage();
    await page.goto(url);
    // Five crop UIs, styled by cropper.css
    await page.waitForFunction(() => document.querySelectorAll('.imgCrop_wrap').length === 5
        && getComputedStyle(document.querySelector('.imgCrop_wrap')).position === 'relative');
    return page;
}

// Each cropper's image size, and ' crop' while it shows the crop UI
const state = page => page.$$eval('.cropper', items => items.map(item => {
    const img = item.querySelector('img');
    return `${img.naturalWidth}x${img.naturalHeight}${item.querySelector('.imgCrop_wrap') ? ' crop' : ''}`;
}));

async function click(page, cropper, text) {
    await Promise.all([page.waitForEvent('load'), page.locator('.cropper').nth(cropper).getByRole('button', { name: text }).click()]);
}

const pixel = (page, src, x, y) => page.evaluate(async ([src, x, y]) => {
    const img = new Image();
    img.src = src;
    await img.decode();
    const canvas = document.createElement('canvas');
    canvas.width = img.naturalWidth;
    canvas.height = img.naturalHeight;
    canvas.getContext('2d').drawImage(img, 0, 0);
    return Array.from(canvas.getContext('2d').getImageData(Math.floor(x), Math.floor(y), 1, 1).data.slice(0, 3));
}, [src, x, y]);

const shown = Array(5).fill('300x225 crop');

test('Crop and Undo work on one cropper and leave the others alone', async () => {
    const page = await open();
    assert.deepEqual(await state(page), shown);

    await click(page, 0, 'Crop');
    assert.deepEqual(await state(page), ['300x200', ...shown.slice(1)]);

    await click(page, 0, 'Undo');
    assert.deepEqual(await state(page), shown);
    await page.close();
});

test('the page loads for many visitors at once', async () => {
    const statuses = await Promise.all(Array.from({ length: 200 }, () => fetch(url).then(r => r.status)));
    assert.deepEqual(statuses.filter(status => status !== 200), []);
});

test('the image handler answers the cached JPEG, and 404 to a malformed or unknown id', async () => {
    const html = await (await fetch(url)).text();
    const image = await fetch(url + html.match(/src="(ImageCropper\.axd\?cropCacheId=[^"]+)"/)[1]);
    assert.equal(image.headers.get('content-type'), 'image/jpeg');
    assert.equal((await fetch(url + 'ImageCropper.axd?cropCacheId=not-a-guid')).status, 404);
    assert.equal((await fetch(url + 'ImageCropper.axd?cropCacheId=' + crypto.randomUUID())).status, 404);
});

test('an area drawn with the mouse is held to 3:2 and cut out by Crop', async () => {
    const page = await open();
    const cropper = page.locator('.cropper').nth(1);
    const box = await cropper.locator('.imgCrop_wrap').boundingBox();
    // Starts above the starting area, which covers the image but for 12 pixels on top and below
    await page.mouse.move(box.x + 127, box.y + 5);
    await page.mouse.down();
    await page.mouse.move(box.x + 247, box.y + 100, { steps: 10 });
    await page.mouse.up();

    const [x, y, w, h] = (await cropper.locator('input[type=hidden]').inputValue()).split(';').map(Number);
    assert.deepEqual([x, y], [127, 5]);
    assert.ok(w >= 113 && h >= 76, `${w}x${h} is below the minimum`);
    assert.ok(Math.abs(h - w * 2 / 3) <= 1, `${w}x${h} is not 3:2`);

    await click(page, 1, 'Crop');
    assert.deepEqual(await state(page), [shown[0], '300x200', ...shown.slice(2)]);
    // The cropped image's centre shows sample.jpg (800 wide, shown 300 wide) at the area's centre
    const expected = await pixel(page, 'sample.jpg', (x + w / 2) * 8 / 3, (y + h / 2) * 8 / 3);
    const actual = await pixel(page, await cropper.locator('img').getAttribute('src'), 150, 100);
    assert.ok(actual.every((value, i) => Math.abs(value - expected[i]) < 40), `${actual} is not ${expected}`);
    await page.close();
});
