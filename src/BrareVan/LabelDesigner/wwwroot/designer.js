'use strict';
// The stock-label designer page: edits a batch of labels, previews the chosen one through
// api/preview, and exports the batch through api/pdf to download or print.

let info;
let labels = [];
let current = 0;
let previewTimer;
let previewRequest = 0;
const $ = id => document.getElementById(id);
const json = body => ({ method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) });
const formats = { 'image/svg+xml': 'svg', 'image/png': 'png', 'image/jpeg': 'jpeg' };

function field(path) {
  const keys = path.split('.');
  const name = keys.pop();
  return [keys.reduce((object, key) => object[key], labels[current]), name];
}

function listItem(text, className) {
  const item = document.createElement('li');
  item.textContent = text;
  if (className) item.className = className;
  return item;
}

async function refreshDestination() {
  const { printer } = await (await fetch('api/destination')).json();
  $('destination').textContent = printer
    ? `Labels print on ${printer}.`
    : 'No stock label printer is selected. Choose one in the companion settings.';
}

function showLabel() {
  for (const input of document.querySelectorAll('[data-path]')) {
    const [object, name] = field(input.dataset.path);
    if (input.type === 'checkbox') input.checked = object[name];
    else input.value = object[name];
  }
  $('logo-name').textContent = labels[current].logo.image ? 'Your logo is used.' : 'The default logo is used.';
  $('logo-file').value = '';
  showBatch();
  schedulePreview();
}

function showBatch() {
  $('labels').replaceChildren(...labels.map((label, index) => {
    const item = document.createElement('li');
    const choose = document.createElement('button');
    choose.type = 'button';
    choose.textContent = `${label.price.text || 'No price'} · ${label.barcode.value || 'no barcode'}`;
    choose.className = index === current ? 'current' : '';
    choose.addEventListener('click', () => { current = index; showLabel(); });
    const remove = document.createElement('button');
    remove.type = 'button';
    remove.textContent = 'Remove';
    remove.disabled = labels.length === 1;
    remove.addEventListener('click', () => {
      labels.splice(index, 1);
      current = Math.min(current > index ? current - 1 : current, labels.length - 1);
      showLabel();
    });
    item.append(choose, ' ', remove);
    return item;
  }));
  $('add').disabled = labels.length >= info.maxBatchSize;
}

function schedulePreview() {
  clearTimeout(previewTimer);
  previewTimer = setTimeout(preview, 200);
}

async function preview() {
  const request = ++previewRequest;
  const response = await fetch('api/preview', json(labels[current]));
  const body = await response.json().catch(() => ({}));
  // Only the newest answer is shown.
  if (request !== previewRequest) return;
  $('preview').hidden = !response.ok;
  $('error').textContent = response.ok ? '' : body.error || `The preview failed (${response.status}).`;
  if (response.ok) $('preview').src = `data:image/png;base64,${body.png}`;
  $('issues').replaceChildren(...(body.issues || []).map(issue => issue.blocksExport
    ? listItem(`Blocks export: ${issue.message}`, 'blocking')
    : listItem(`Warning: ${issue.message}`, 'warning')));
}

/** The batch as a PDF blob, or null after listing why it was refused. */
async function exportPdf() {
  $('batch-status').textContent = 'Making the PDF…';
  $('batch-issues').replaceChildren();
  const response = await fetch('api/pdf', json(labels));
  if (response.ok) {
    $('batch-status').textContent = '';
    return response.blob();
  }
  const body = await response.json().catch(() => ({}));
  $('batch-status').textContent = body.error || `The PDF failed (${response.status}).`;
  $('batch-issues').replaceChildren(...(body.issues || []).map(issue =>
    listItem(`Label ${issue.position} (barcode ${issue.barcode || 'none'}): ${issue.message}`, 'blocking')));
  return null;
}

async function download() {
  const pdf = await exportPdf();
  if (!pdf) return;
  const link = document.createElement('a');
  link.href = URL.createObjectURL(pdf);
  link.download = 'stock-labels.pdf';
  link.click();
  setTimeout(() => URL.revokeObjectURL(link.href), 10000);
}

async function print() {
  const pdf = await exportPdf();
  if (!pdf) return;
  const dataUrl = await new Promise(resolve => {
    const reader = new FileReader();
    reader.onload = () => resolve(reader.result);
    reader.readAsDataURL(pdf);
  });
  const response = await fetch('/api/print', json({ type: 'stocklabel', pdf: dataUrl.split(',')[1] }));
  const body = await response.json().catch(() => ({}));
  $('batch-status').textContent = response.ok
    ? `Sent ${labels.length} label${labels.length === 1 ? '' : 's'} to ${body.printer}.`
    : body.error || `Printing failed (${response.status}).`;
}

function uploadLogo() {
  const file = $('logo-file').files[0];
  if (!file) return;
  const format = formats[file.type];
  if (!format) {
    $('logo-name').textContent = 'Choose an SVG, PNG or JPEG file.';
    return;
  }
  const reader = new FileReader();
  reader.onload = () => {
    if (reader.result.length > info.maxDataUrlBytes) {
      $('logo-name').textContent = 'That logo is too large. Choose a file under 1 MB.';
      return;
    }
    labels[current].logo.image = { format, data: reader.result };
    showLabel();
  };
  reader.readAsDataURL(file);
}

async function start() {
  info = await (await fetch('api/label')).json();
  labels = [structuredClone(info.sample)];
  await refreshDestination();
  for (const input of document.querySelectorAll('[data-path]')) {
    input.addEventListener('input', () => {
      const [object, name] = field(input.dataset.path);
      object[name] = input.type === 'checkbox' ? input.checked : input.type === 'number' ? Number(input.value) : input.value;
      showBatch();
      schedulePreview();
    });
  }
  $('logo-file').addEventListener('change', uploadLogo);
  $('logo-default').addEventListener('click', () => { labels[current].logo.image = null; showLabel(); });
  $('add').addEventListener('click', () => {
    labels.push(structuredClone(labels[current]));
    current = labels.length - 1;
    showLabel();
  });
  $('download').addEventListener('click', download);
  $('print').addEventListener('click', print);
  showLabel();
}

start().catch(error => { $('error').textContent = `The designer could not load: ${error.message}`; });
