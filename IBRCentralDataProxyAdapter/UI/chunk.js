// Drawing code of the IBRCentralEvent details view: the disturbance, its counts and a table of its IBRs.
var IBRCentralEventChunk = (function () {
    function element(tag, text) {
        var node = document.createElement(tag);
        node.textContent = text === null || text === undefined ? '' : text;
        return node;
    }

    function utc(seconds) {
        return new Date(seconds * 1000).toISOString().replace('T', ' ').replace('Z', ' UTC');
    }

    function table(header, rows) {
        var node = document.createElement('table'), head = node.insertRow();
        header.forEach(function (name) { head.appendChild(element('th', name)); });
        rows.forEach(function (row) {
            var line = node.insertRow();
            row.forEach(function (value) { line.appendChild(element('td', value)); });
        });
        return node;
    }

    function counts(title, values) {
        var names = Object.keys(values);
        return [element('h4', title), table(names, [names.map(function (name) { return values[name]; })])];
    }

    function draw(container, details) {
        var event = typeof details === 'string' ? JSON.parse(details) : details;
        var sites = ['Site', 'FieldEventID', 'StartTime', 'Status', 'Compliance', 'IBRStatus', 'ComplianceDetermination', 'Standard', 'Latitude', 'Longitude'];
        container.textContent = '';

        [
            element('p', 'Disturbance time: ' + utc(event.DisturbanceTime)),
            element('p', 'Grouping window: ' + event.GroupingWindow + ' s'),
            element('p', 'IBR count: ' + event.IBRCount)
        ]
            .concat(counts('Status counts', event.StatusCounts), counts('Trip compliance', event.TripCompliance), counts('Momentary cessation compliance', event.MomentaryCessationCompliance))
            .concat([element('h4', 'IBRs'), table(sites, event.IBRs.map(function (ibr) {
                return sites.map(function (name) { return name === 'StartTime' ? utc(ibr.StartTime) : ibr[name]; });
            }))])
            .forEach(function (node) { container.appendChild(node); });
    }

    return { draw: draw };
})();
