// Drawing code of the waveApps data transfer protocol settings view: the connection-string parameters that
// DataSubscriber declares, under their labels, with the edited connection string handed back to a callback.
var waveAppsDataTransferChunk = (function () {
    var parameters = [
        { name: 'SubstationID', label: 'SubstationID', description: 'Defines the substation identifier for the publisher connection associated with this central subscriber instance.' },
        { name: 'OutputMeasurements', label: 'Output Measurements', description: 'Defines the output measurements the data subscriber expects; can be one of a filter expression, measurement key, point tag or Guid.' }
    ];

    // Key=value pairs split at ";" outside braces; a value in braces loses its outer braces.
    function parse(connectionString) {
        var pairs = [], depth = 0, start = 0;

        for (var index = 0; index <= connectionString.length; index++) {
            var character = index < connectionString.length ? connectionString[index] : ';';
            depth += character === '{' ? 1 : character === '}' ? -1 : 0;

            if (character !== ';' || depth > 0)
                continue;

            var part = connectionString.substring(start, index), equals = part.indexOf('=');
            start = index + 1;

            if (equals > 0) {
                var value = part.substring(equals + 1).trim();
                pairs.push([part.substring(0, equals).trim(), /^\{.*\}$/s.test(value) ? value.slice(1, -1).trim() : value]);
            }
        }

        return pairs;
    }

    function format(pairs) {
        return pairs.map(function (pair) { return pair[0] + '=' + (/[;{}]/.test(pair[1]) ? '{' + pair[1] + '}' : pair[1]); }).join('; ');
    }

    function draw(container, connectionString, callback) {
        var pairs = parse(connectionString || '');
        container.textContent = '';

        parameters.forEach(function (parameter) {
            var pair = pairs.find(function (pair) { return pair[0].toLowerCase() === parameter.name.toLowerCase(); });
            var label = document.createElement('label');
            var input = document.createElement('input');
            label.textContent = parameter.label;
            label.title = parameter.description;
            label.style.display = 'block';
            input.value = pair ? pair[1] : '';
            input.style.display = 'block';
            input.style.width = '100%';

            input.addEventListener('input', function () {
                if (!pair)
                    pairs.push(pair = [parameter.name, '']);

                pair[1] = input.value;
                callback(format(pairs.filter(function (pair) { return pair[1] !== ''; })));
            });

            label.appendChild(input);
            container.appendChild(label);
        });
    }

    return { draw: draw };
})();
