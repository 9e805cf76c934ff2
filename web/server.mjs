// The launcher's bundled server: answers its health check and serves the page its window shows.
import { createServer } from "node:http";

const probe = process.env.BRIVATRO_DESKTOP_PROBE;
createServer((request, response) => {
  if (request.url === "/__desktop_health") {
    response.writeHead(probe && request.headers["x-brivatro-desktop-probe"] === probe ? 204 : 403).end();
    return;
  }
  response.writeHead(200, { "Content-Type": "text/html; charset=utf-8" });
  response.end('<!doctype html><html lang="fa" dir="rtl"><meta charset="utf-8"><title>خرم سوئیت</title><h1>خرم سوئیت</h1></html>');
}).listen(Number(process.env.BRIVATRO_PORT), "127.0.0.1");
