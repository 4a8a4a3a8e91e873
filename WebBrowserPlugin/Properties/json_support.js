var JSON = window.JSON || {
    stringify: function (value) {
        var t = typeof value;
        if (value === null || t === 'undefined' || t === 'function') return 'null';
        if (t === 'number') return isFinite(value) ? String(value) : 'null';
        if (t === 'boolean') return String(value);
        if (t === 'string') {
            return '"' + value.replace(/[\\"\u0000-\u001f]/g, function (c) {
                var s = { '"': '\\"', '\\': '\\\\', '\n': '\\n', '\r': '\\r', '\t': '\\t' }[c];
                return s || '\\u' + ('0000' + c.charCodeAt(0).toString(16)).slice(-4);
            }) + '"';
        }
        var parts = [];
        if (Object.prototype.toString.call(value) === '[object Array]') {
            for (var i = 0; i < value.length; i++) parts.push(JSON.stringify(value[i]));
            return '[' + parts.join(',') + ']';
        }
        for (var k in value) {
            if (Object.prototype.hasOwnProperty.call(value, k) && typeof value[k] !== 'undefined' && typeof value[k] !== 'function')
                parts.push(JSON.stringify(k) + ':' + JSON.stringify(value[k]));
        }
        return '{' + parts.join(',') + '}';
    }
};
