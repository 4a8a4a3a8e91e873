// Stand-in for the page half of IE data scraping. The real script works on the element cache
// ids of IEPort.dll, the maker's native component, which cannot be had; this one defines the
// two functions BrowserIEObject calls and answers each with "nothing found" (retCode 0).
function OnFindExtractPattern(customId1, customId2) {
    return '{"retCode":0}';
}

function OnExtractDataByPattern(rootCustomId, extractTable, columns) {
    return '{"retCode":0}';
}
