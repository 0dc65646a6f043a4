/* $(textarea).inedojq_codeeditor({mode, readOnly, darkMode, showLineNumbers | lineNumbers,
   highlightActiveLine}): an Ace editor over the text area, which keeps the editor's text so the
   form posts it. Option names are read in either case. */
(function ($) {
    'use strict';

    function option(options, name) {
        if (name in options)
            return options[name];
        var pascal = name.charAt(0).toUpperCase() + name.slice(1);
        return options[pascal];
    }

    $.fn.inedojq_codeeditor = function (options) {
        options = options || {};
        return this.each(function () {
            var textArea = $(this);
            if (!window.ace || textArea.data('ahCodeEditor'))
                return;

            var host = $('<div class="code-editor"></div>').insertAfter(textArea);
            host.css('height', Math.max(textArea.outerHeight() || 0, 200));
            textArea.hide();

            var editor = window.ace.edit(host[0]);
            var mode = option(options, 'mode');
            if (mode && mode !== 'text')
                editor.getSession().setMode('ace/mode/' + mode);
            if (option(options, 'darkMode'))
                editor.setTheme('ace/theme/monokai');
            var lineNumbers = option(options, 'showLineNumbers');
            if (lineNumbers === undefined)
                lineNumbers = option(options, 'lineNumbers');
            editor.renderer.setShowGutter(lineNumbers !== false);
            editor.setHighlightActiveLine(option(options, 'highlightActiveLine') !== false);
            editor.setReadOnly(!!option(options, 'readOnly') || textArea.prop('readonly') || textArea.prop('disabled'));
            editor.getSession().setValue(textArea.val() || textArea.text() || '');
            editor.getSession().on('change', function () {
                textArea.val(editor.getSession().getValue());
            });
            textArea.data('ahCodeEditor', editor);
        });
    };
})(jQuery);
