function AhTermPage_Initialize(divId, message, firstCommand, url) {
    var $console = $('#' + divId);
    var $output = $('<div class="ahterm-output">').appendTo($console);
    var $input = $('<input type="text" class="ahterm-input" autocomplete="off">');
    $('<div class="ahterm-prompt">').append('&gt; ', $input).appendTo($console);
    // Lines still to show from the last answer; a "command" line waits in the input for Enter.
    var pending = [];
    var demoCommand = null;

    function print(text, className) {
        $('<div>').addClass(className || '').text(text).appendTo($output);
        $console.scrollTop($console[0].scrollHeight);
    }

    function showPending() {
        while (pending.length) {
            var line = pending.shift();
            if (/\bcommand\b/.test(line.className || '')) {
                demoCommand = line.text;
                $input.val(demoCommand);
                return;
            }
            print(line.text, line.className);
        }
    }

    function send(command) {
        $input.prop('disabled', true);
        $.ajax({ type: 'POST', url: url, data: command, contentType: 'text/plain', dataType: 'json' }).done(function (lines) {
            pending = (lines || []).concat(pending);
            showPending();
        }).fail(function (xhr) {
            print(xhr.responseText || xhr.statusText, 'error');
        }).always(function () {
            $input.prop('disabled', false).focus();
        });
    }

    $input.on('keydown', function (e) {
        if (e.which !== 13)
            return;
        var command = demoCommand || $.trim($input.val());
        demoCommand = null;
        $input.val('');
        if (!command) {
            showPending();
            return;
        }
        print('> ' + command, 'command');
        send(command);
    });

    print(message);
    send(firstCommand);
}
