// Registers the waveApps data transfer protocol settings view; a page loads waveAppsDataTransferChunk.js first.
function waveAppsDataTransfer(container, connectionString, callback) {
    waveAppsDataTransferChunk.draw(container, connectionString, callback);
}
