// Runs src/web/index.html as the program shows it, through the stand-ins that README.md names.
const { test } = require("node:test");
const assert = require("node:assert");
const path = require("node:path");
const { chromium } = require("playwright-core");

const web = path.join(__dirname, "..", "src", "web");
const flags = ["--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update",
  "--disable-sync", "--no-first-run", "--use-fake-ui-for-media-stream"];

async function open(t, camera) {
  const browser = await chromium.launch({
    executablePath: "/usr/bin/chromium",
    args: camera ? [...flags, "--use-fake-device-for-media-stream"] : flags,
  });
  t.after(() => browser.close());
  const page = await browser.newPage();
  await page.route("https://framefinder.local/**",
    route => route.fulfill({ path: path.join(web, new URL(route.request().url()).pathname) }));
  await page.addInitScript(() => {
    window.sent = [];
    window.chrome = { webview: { postMessage: message => window.sent.push(message) } };
  });
  await page.goto("https://framefinder.local/index.html");
  return page;
}

// Width and height from a JPEG's start-of-frame segment.
function jpegSize(bytes) {
  for (let i = 2; i + 9 < bytes.length; i += 2 + bytes.readUInt16BE(i + 2)) {
    if (bytes[i + 1] >= 0xc0 && bytes[i + 1] <= 0xc2)
      return [bytes.readUInt16BE(i + 7), bytes.readUInt16BE(i + 5)];
  }
}

test("Save look sends each frame as a JPEG at the video's size", async t => {
  const page = await open(t, true);
  await page.click("#save");
  await page.click("#save");
  const video = await page.$eval("video", v => [v.videoWidth, v.videoHeight]);
  const sent = await page.evaluate(() => window.sent);
  assert.strictEqual(sent.length, 2);
  for (const message of sent) {
    assert.strictEqual(message.t, "save");
    assert.strictEqual(message.name, "framefinder-look.jpg");
    // OnMsg decodes what follows the comma as base64.
    const bytes = Buffer.from(message.data.slice(message.data.indexOf(",") + 1), "base64");
    assert.deepStrictEqual([...bytes.subarray(0, 3)], [0xff, 0xd8, 0xff]);
    assert.deepStrictEqual(jpegSize(bytes), video);
  }
});

test("without a camera the page says so and Save look stays disabled", async t => {
  const page = await open(t, false);
  await page.waitForSelector("text=No camera could be had");
  assert.ok(await page.isDisabled("#save"));
});
