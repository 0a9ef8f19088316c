// Registers the IBRCentralEvent details view; a page loads chunk.js first.
function IBRCentralEvent(container, details) {
    IBRCentralEventChunk.draw(container, details);
}
