// Stand-in for the product's browser extension, its native host and the browser itself
// (Chrome or Firefox), none of which can be had here. It publishes its WebSocket port in the
// browser's named share (a file of that name in the temp folder holding the port as a 32-bit
// integer), listens on 127.0.0.1 and answers the commands of ChromeMessageClient and
// FireFoxMessageClient. Pages are loaded over HTTP into jsdom; windows and tabs are kept here
// and every change of them is printed, so a run can be watched.
// usage: node extension.js chrome|firefox [start-url] [--port=N] [other browser flags]
'use strict';
const fs = require('fs');
const os = require('os');
const path = require('path');
const { WebSocketServer } = require('ws');
const { JSDOM, CookieJar } = require('jsdom');

const browser = process.argv[2];
if (browser !== 'chrome' && browser !== 'firefox') {
    console.error('usage: node extension.js chrome|firefox [start-url] [--port=N]');
    process.exit(2);
}
const args = process.argv.slice(3);
const portArg = args.find(a => a.startsWith('--port='));
const startUrl = args.find(a => !a.startsWith('--')) || 'about:blank';
const share = path.join(os.tmpdir(), `eltaren_${browser}_port`);

const jar = new CookieJar();
const windows = new Map();
const tabs = new Map();
let nextId = 1;
let nextElement = 1;

function log(text) {
    console.log(`[${browser}] ${text}`);
}

// '*' stands for any run of characters; without one the text must be equal.
function globMatch(text, pattern) {
    if (typeof text !== 'string' || typeof pattern !== 'string') return false;
    const re = pattern.split('*').map(p => p.replace(/[.+?^${}()|[\]\\]/g, '\\$&')).join('.*');
    return new RegExp('^' + re + '$', 's').test(text);
}

// jsdom does no layout, so the scroll offsets that a browser keeps are kept per element here.
function keepScrollOffsets(window) {
    const offsets = new WeakMap();
    for (const name of ['scrollLeft', 'scrollTop']) {
        Object.defineProperty(window.Element.prototype, name, {
            configurable: true,
            get() { return (offsets.get(this) || {})[name] || 0; },
            set(value) {
                const o = offsets.get(this) || {};
                o[name] = Math.max(0, Math.round(Number(value)) || 0);
                offsets.set(this, o);
            }
        });
    }
}

function openDom(tab, dom) {
    keepScrollOffsets(dom.window);
    if (tab.dom) tab.dom.window.close();
    tab.dom = dom;
    tab.elements = new Map();
}

function currentUrl(tab) {
    return tab.history[tab.index];
}

function load(tab) {
    const url = currentUrl(tab);
    const token = {};
    tab.loading = token;
    log(`tab ${tab.id} loads ${url}`);
    const options = { cookieJar: jar, runScripts: 'dangerously', pretendToBeVisual: true };
    const loaded = url === 'about:blank' ? Promise.resolve(new JSDOM('', options)) : JSDOM.fromURL(url, options);
    loaded.then(dom => {
        if (tab.loading !== token || !tabs.has(tab.id)) return dom.window.close();
        openDom(tab, dom);
        tab.loading = null;
    }, err => {
        if (tab.loading !== token) return;
        log(`tab ${tab.id} failed to load ${url}: ${err.message}`);
        openDom(tab, new JSDOM('<title>Error</title>', options));
        tab.loading = null;
    });
}

function isReady(tab) {
    return !tab.loading && tab.dom && tab.dom.window.document.readyState === 'complete';
}

function openWindow(url) {
    const win = { id: nextId++, state: 'normal', focused: true, width: 1024, height: 768, activeTabId: 0 };
    for (const w of windows.values()) w.focused = false;
    windows.set(win.id, win);
    log(`window ${win.id} opens`);
    openTab(win, url);
    return win;
}

function openTab(win, url) {
    const tab = { id: nextId++, windowId: win.id, history: [url], index: 0, dom: null, loading: null, elements: new Map() };
    tabs.set(tab.id, tab);
    activate(tab);
    load(tab);
    return tab;
}

function activate(tab) {
    windows.get(tab.windowId).activeTabId = tab.id;
    log(`tab ${tab.id} is active in window ${tab.windowId}`);
}

function focusedWindow() {
    let last = null;
    for (const w of windows.values()) {
        if (w.focused) return w;
        last = w;
    }
    return last;
}

function closeTab(tab) {
    tabs.delete(tab.id);
    if (tab.dom) tab.dom.window.close();
    log(`tab ${tab.id} closes`);
    const win = windows.get(tab.windowId);
    const rest = [...tabs.values()].filter(t => t.windowId === win.id);
    if (rest.length === 0) {
        windows.delete(win.id);
        log(`window ${win.id} closes`);
    } else if (win.activeTabId === tab.id) {
        activate(rest[rest.length - 1]);
    }
}

function updateWindow(win, msg) {
    if (msg.focused === true && !win.focused) {
        for (const w of windows.values()) w.focused = false;
        win.focused = true;
        log(`window ${win.id} has the focus`);
    }
    if (typeof msg.state === 'string' && msg.state !== win.state) {
        win.state = msg.state;
        log(`window ${win.id} is ${win.state}`);
    }
    if (Number.isInteger(msg.width) && Number.isInteger(msg.height) && (msg.width !== win.width || msg.height !== win.height)) {
        win.width = msg.width;
        win.height = msg.height;
        log(`window ${win.id} is ${win.width}x${win.height}`);
    }
}

function elementId(tab, element) {
    for (const [id, e] of tab.elements) if (e === element) return id;
    const id = 'e' + nextElement++;
    tab.elements.set(id, element);
    return id;
}

// The element that the css-selector, or the tag name and attributes, give, the index-th (from 1).
function findElement(document, tagName, attrMap, index) {
    attrMap = attrMap && typeof attrMap === 'object' ? attrMap : {};
    let candidates;
    if (attrMap['css-selector']) {
        candidates = [...document.querySelectorAll(attrMap['css-selector'])];
    } else {
        candidates = [...document.getElementsByTagName(tagName || '*')].filter(e =>
            Object.entries(attrMap).every(([name, value]) => globMatch(e.getAttribute(name), String(value))));
    }
    return candidates[(index || 1) - 1] || null;
}

// A value as JSON carries it; what JSON cannot carry becomes its text.
function toJson(value) {
    if (value === undefined) return null;
    try {
        const text = JSON.stringify(value);
        return text === undefined ? null : JSON.parse(text);
    } catch (e) {
        return String(value);
    }
}

function answer(msg) {
    const tab = tabs.get(Number(msg.tabId));
    switch (msg.commandName) {
        case 'IsPluginReady':
            return { retCode: 1, ready: true };
        case 'GetActiveTabId': {
            const win = msg.windowId > 0 ? windows.get(msg.windowId) : focusedWindow();
            return win ? { retCode: 1, tabId: win.activeTabId } : { retCode: 0 };
        }
        case 'GetWindowIdForTabId':
            return tab ? { retCode: 1, windowId: tab.windowId } : { retCode: 0 };
        case 'UpdateWindow': {
            const win = windows.get(Number(msg.windowId));
            if (!win) return { retCode: 0 };
            updateWindow(win, msg);
            return { retCode: 1 };
        }
        case 'UpdateTab':
            if (!tab) return { retCode: 0 };
            if (msg.active) activate(tab);
            return { retCode: 1 };
        case 'QueryTab': {
            const found = [...tabs.values()].filter(t => msg.url != null ? globMatch(currentUrl(t), msg.url)
                : globMatch(t.dom ? t.dom.window.document.title : '', msg.title));
            return { retCode: 1, tabs: found.map(t => t.id) };
        }
        case 'CreateTab': {
            const win = focusedWindow() || openWindow(msg.url || 'about:blank');
            const created = openTab(win, msg.url || 'about:blank');
            return { success: true, tabId: created.id };
        }
        case 'CloseTab': {
            const closing = tabs.get(Number(msg.tabIds));
            if (!closing) return { success: false };
            closeTab(closing);
            return { success: true };
        }
        case 'Navigate':
            if (!tab) return { retCode: 0 };
            tab.history = tab.history.slice(0, tab.index + 1).concat([msg.url]);
            tab.index++;
            load(tab);
            return { retCode: 1 };
        case 'NavigationCommand':
            if (!tab) return { retCode: 0 };
            switch (msg.command) {
                case 'isready': return { retCode: isReady(tab) ? 1 : 0 };
                case 'checktab': return { retCode: 1 };
                case 'back': if (tab.index > 0) { tab.index--; load(tab); } return { retCode: 1 };
                case 'forward': if (tab.index < tab.history.length - 1) { tab.index++; load(tab); } return { retCode: 1 };
                case 'reload': load(tab); return { retCode: 1 };
                case 'stop':
                    if (tab.loading) {
                        tab.loading = null;
                        log(`tab ${tab.id} stops loading`);
                        if (!tab.dom) openDom(tab, new JSDOM('', { runScripts: 'dangerously' }));
                    }
                    return { retCode: 1 };
                default: return { retCode: 0 };
            }
        case 'GetHtmlElemById': {
            if (Number(msg.tabId) === -1) {
                const url = msg.attrMap && msg.attrMap.url;
                const match = [...tabs.values()].find(t => globMatch(currentUrl(t), url));
                return match ? { retCode: 1, customId: String(match.id) } : { retCode: 0 };
            }
            if (!tab || !tab.dom) return { retCode: 0 };
            const element = findElement(tab.dom.window.document, msg.tagName, msg.attrMap, msg.index);
            return element ? { retCode: 1, customId: `${tab.id}|${elementId(tab, element)}` } : { retCode: 0 };
        }
        case 'GetHtmlAttribute': {
            if (!tab || !tab.dom) return { retCode: 0 };
            const document = tab.dom.window.document;
            const name = String(msg.attrName).toLowerCase();
            if (!msg.customId) {
                const page = { url: currentUrl(tab), title: document.title, cookie: document.cookie, outerhtml: document.documentElement.outerHTML };
                return name in page ? { retCode: 1, attrValue: page[name] } : { retCode: 0 };
            }
            const element = tab.elements.get(msg.customId);
            if (!element) return { retCode: 0 };
            const value = name === 'outerhtml' ? element.outerHTML : element.getAttribute(msg.attrName);
            return value == null ? { retCode: 0 } : { retCode: 1, attrValue: value };
        }
        case 'SetHtmlAttribute': {
            if (!tab || !tab.dom) return { retCode: 0 };
            if (!msg.customId) {
                if (String(msg.attrName).toLowerCase() !== 'cookie') return { retCode: 0 };
                if (msg.attrValue) tab.dom.window.document.cookie = msg.attrValue;
                return { retCode: 1 };
            }
            const element = tab.elements.get(msg.customId);
            if (!element) return { retCode: 0 };
            element.setAttribute(msg.attrName, msg.attrValue);
            return { retCode: 1 };
        }
        case 'InjectAndRunJs': {
            if (!tab || !tab.dom) return { retCode: 0 };
            const element = msg.customId ? tab.elements.get(msg.customId) || null : null;
            try {
                const code = tab.dom.window.eval('(' + msg.jsCode + ')');
                const result = typeof code === 'function' ? code(element, msg.input, tab.id) : code;
                return { retCode: 1, isScriptErr: 0, result: toJson(result) };
            } catch (e) {
                return { retCode: 1, isScriptErr: 1, result: String(e) };
            }
        }
        default:
            return { retCode: 0, error: 'unknown command ' + msg.commandName };
    }
}

const server = new WebSocketServer({ host: '127.0.0.1', port: portArg ? Number(portArg.slice(7)) : 0 });
server.on('connection', socket => {
    socket.on('message', data => {
        let msg;
        try {
            msg = JSON.parse(data.toString());
        } catch (e) {
            return socket.send(JSON.stringify({ retCode: 0, error: 'not JSON' }));
        }
        if (msg === null || typeof msg !== 'object') return socket.send(JSON.stringify({ retCode: 0, error: 'not an object' }));
        let reply;
        try {
            reply = answer(msg);
        } catch (e) {
            reply = { retCode: 0, error: String(e) };
        }
        reply.uuid = msg.uuid;
        if (windows.size === 0) {
            log('the last window closed');
            releaseShare();
            setTimeout(() => process.exit(0), 100);
        }
        socket.send(JSON.stringify(reply));
    });
});
// On Windows the share goes with the process that holds it, so at exit the share stops naming
// this browser, unless a later one has taken it over.
function releaseShare() {
    try {
        if (fs.readFileSync(share).readInt32LE(0) === server.address().port) fs.unlinkSync(share);
    } catch (e) { }
}
process.on('exit', releaseShare);
for (const signal of ['SIGINT', 'SIGTERM', 'SIGHUP']) process.on(signal, () => process.exit(0));
server.on('listening', () => {
    const port = server.address().port;
    const bytes = Buffer.alloc(4);
    bytes.writeInt32LE(port, 0);
    // Written beside the share and renamed over it, so a reader never maps a half-written file.
    fs.writeFileSync(share + '.' + process.pid, bytes);
    fs.renameSync(share + '.' + process.pid, share);
    log(`listening on 127.0.0.1:${port}, published in ${path.basename(share)}`);
    openWindow(startUrl);
    // A browser started later takes the share over, and removing the share ends this one.
    setInterval(() => {
        let published = -1;
        try { published = fs.readFileSync(share).readInt32LE(0); } catch (e) { }
        if (published !== port) {
            log('the share no longer names this browser; it exits');
            process.exit(0);
        }
    }, 1000);
});
