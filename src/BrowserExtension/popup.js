// 取当前标签页的标题、链接和选中文字（没有选中时取整页文字），发给本机知识库 API 的 /kb/add。
document.getElementById('save').addEventListener('click', async () => {
  const status = document.getElementById('status');
  status.textContent = '保存中...';
  try {
    const [tab] = await chrome.tabs.query({ active: true, currentWindow: true });
    const [{ result: content }] = await chrome.scripting.executeScript({
      target: { tabId: tab.id },
      func: () => window.getSelection().toString() || document.body.innerText
    });
    const resp = await fetch('http://localhost:9876/kb/add', {
      method: 'POST',
      headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify({ title: tab.title, url: tab.url, content })
    });
    const data = await resp.json();
    status.textContent = data.message || data.error;
  } catch (e) {
    status.textContent = '保存失败: ' + e.message;
  }
});
