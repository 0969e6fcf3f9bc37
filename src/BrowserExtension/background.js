// 右键菜单「收藏到知识库」（选中文字或整页）：与 popup.js 相同，把标签页的标题、链接和选中文字（没有选中时取整页文字）发给本机知识库 API 的 /kb/add。
chrome.runtime.onInstalled.addListener(() => {
  chrome.contextMenus.create({ id: 'save-to-kb', title: '收藏到知识库', contexts: ['selection', 'page'] });
});

chrome.contextMenus.onClicked.addListener(async (info, tab) => {
  const [{ result: content }] = await chrome.scripting.executeScript({
    target: { tabId: tab.id },
    func: () => window.getSelection().toString() || document.body.innerText
  });
  await fetch('http://localhost:9876/kb/add', {
    method: 'POST',
    headers: { 'Content-Type': 'application/json' },
    body: JSON.stringify({ title: tab.title, url: tab.url, content })
  });
});
