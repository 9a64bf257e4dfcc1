// Stand-in for the launcher's local web service, which is not in this repository: plain Node, no packages.
// 监听 127.0.0.1:$PORT，GET / 每次请求都现场生成一个小页面（pid 与已运行时长），页面含一个 target="_blank" 外部链接。
'use strict';

const http = require('http');

const port = Number(process.env.PORT);
const startedAt = Date.now();

const server = http.createServer((req, res) => {
  if (req.method !== 'GET' || req.url !== '/') {
    res.writeHead(404, { 'Content-Type': 'text/plain; charset=utf-8' });
    res.end('Not Found');
    return;
  }

  const uptime = ((Date.now() - startedAt) / 1000).toFixed(1);
  res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
  res.end(`<!DOCTYPE html>
<html>
<head><meta charset="utf-8"><title>CSS 社区服启动器</title></head>
<body>
<h1>CSS 社区服启动器</h1>
<p>本地服务（替身）pid ${process.pid}，已运行 ${uptime} 秒。</p>
<p><a href="https://developer.microsoft.com/microsoft-edge/webview2/" target="_blank">在系统浏览器中打开 WebView2 下载页</a></p>
</body>
</html>
`);
});

server.listen(port, '127.0.0.1', () => {
  console.log(`本地服务替身已启动：http://127.0.0.1:${port}/`);
});
