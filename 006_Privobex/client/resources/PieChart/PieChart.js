var OtterPieChart = {
    Init: function (o) {
        var items = o.chartData;
        new Chart(document.getElementById(o.cid), {
            type: 'pie',
            data: {
                labels: $.map(items, function (i) { return i.Label; }),
                datasets: [{
                    data: $.map(items, function (i) { return i.Value; }),
                    backgroundColor: $.map(items, function (i) { return i.Color; }),
                    hoverBackgroundColor: $.map(items, function (i) { return i.HighlightColor || i.Color; })
                }]
            },
            options: {
                plugins: { legend: { display: false } },
                onClick: function (e, elements) {
                    if (o.u && elements.length)
                        window.location.href = o.u + (o.u.indexOf('?') < 0 ? '?' : '&') + 'Status=' + encodeURIComponent(items[elements[0].index].Filter || '');
                }
            }
        });
    }
};
