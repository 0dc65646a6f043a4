/* The script every simple page loads: validation, modal dialogs, partial renders, page callbacks,
   hideable parts and the select2 and autocomplete glue. */
(function ($) {
    'use strict';

    function parseJson(text) {
        if (!text)
            return null;
        try {
            return $.parseJSON(text);
        } catch (e) {
            return null;
        }
    }

    function currentUrl() {
        return window.location.href.split('#')[0];
    }

    function reloadPage() {
        window.location.href = currentUrl();
    }

    // ---- page callbacks and partial renders -------------------------------------------------

    var partialRenderSets = [];

    window.AhWeb = {
        /* Posts a callback to the control with the given client ID; the page answers through the
           control's ISimpleCallbackHandler. */
        Callback: function (id, eventName, argument, extraData) {
            var data = $.extend({}, extraData || {}, { 'ah-callback-argument': argument });
            return $.ajax({
                url: currentUrl(),
                type: 'POST',
                data: data,
                dataType: 'json',
                headers: { 'ah-callback': id, 'ah-callback-event': eventName }
            });
        },

        /* Renders the element again from the server: the current URL is fetched with the
           ah-partialrender header naming the control (or the given data). A selector naming
           several elements ("#a,#b") renders each of them, the data going with the first. */
        PartialRender: function (elOrId, data) {
            if (typeof elOrId === 'string' && elOrId.indexOf(',') >= 0)
                return $.when.apply($, $.map(elOrId.split(','), function (s, i) { return AhWeb.PartialRender(s, i ? null : data); }));
            var el = typeof elOrId === 'string' ? document.getElementById(elOrId.replace(/^#/, '')) || $(elOrId)[0] : (elOrId && elOrId.jquery ? elOrId[0] : elOrId);
            if (!el || !el.id)
                return $.Deferred().reject().promise();

            var ids = [el.id];
            $.each(partialRenderSets, function (i, set) {
                if ($.inArray(el.id, set) >= 0)
                    ids = set;
            });

            return $.when.apply($, $.map(ids, function (id) {
                var target = id === el.id ? el : document.getElementById(id);
                if (!target)
                    return null;
                return $.ajax({
                    url: currentUrl(),
                    type: 'GET',
                    cache: false,
                    dataType: 'html',
                    headers: { 'ah-partialrender': data != null && id === el.id ? data : id }
                }).done(function (html) {
                    replaceElement(target, html);
                });
            }));
        },

        RegisterPartialRenderSet: function (ids) {
            if (ids && ids.length)
                partialRenderSets.push(ids.slice(0));
        },

        /* Applies the hideable rules of the parts under root, e.g. after a script adds them. */
        InitializeHideables: function (root) {
            initializeHideables(root || document);
        }
    };

    /* Puts the returned element's attributes and content in place of the current element's, so
       references to the element stay valid and data-ahrefresh-interval / data-ahredirect come from
       the server; scripts that follow the element in the answer run afterwards. */
    function replaceElement(target, html) {
        var nodes = $($.parseHTML(html, document, true));
        var top = nodes.filter(function () { return this.nodeType === 1 && this.tagName.toLowerCase() !== 'script'; }).first();
        if (!top.length) {
            $(target).html(html);
            return;
        }

        $.each($.makeArray(target.attributes), function (i, attr) {
            if (attr.name !== 'id' && !top[0].hasAttribute(attr.name))
                target.removeAttribute(attr.name);
        });
        $.each($.makeArray(top[0].attributes), function (i, attr) {
            if (attr.name !== 'id')
                target.setAttribute(attr.name, attr.value);
        });
        $(target).empty().append(top.contents());
        nodes.filter('script').each(function () {
            $.globalEval(this.text || this.textContent || '');
        });
        initializeContent(target);
    }

    // ---- modal dialogs ------------------------------------------------------------------------

    var modals = [];
    var modalCount = 0;

    function findModal(name) {
        for (var i = modals.length - 1; i >= 0; i--) {
            if (!name || modals[i].name === name)
                return modals[i];
        }
        return null;
    }

    function closeModal(modal) {
        var i = $.inArray(modal, modals);
        if (i >= 0)
            modals.splice(i, 1);
        modal.overlay.remove();
    }

    /* What the opener does once the modal page has finished (the close-modal page): a redirect or
       refresh asked for by either side, else a partial render of the given targets, else the
       onClose function, else a reload so the page shows what the dialog changed. */
    function completeModal(modal, args, refresh, redirectUrl) {
        var onClose = modal.onClose || {};
        var partial = onClose.partialrender;
        closeModal(modal);
        if (redirectUrl)
            window.location.href = redirectUrl;
        else if (refresh || onClose.refreshOnClose)
            reloadPage();
        else if (onClose.redirectToOnClose)
            window.location.href = onClose.redirectToOnClose;
        else if (onClose.updateOnClose && onClose.updateOnClose.length)
            $.each(onClose.updateOnClose, function (i, id) { AhWeb.PartialRender(id); });
        else if (partial && partial.selector)
            AhWeb.PartialRender(partial.selector, partial.headerArgs);
        else if ($.isFunction(onClose.onClose))
            onClose.onClose(args);
        else
            reloadPage();
    }

    function sizeModal(modal) {
        var box = modal.box, frame = modal.frame[0], o = modal.size;
        var maxWidth = $(window).width() - 40, maxHeight = $(window).height() - 40;
        var width = o.width || Math.max(o.minWidth || 600, 400);
        var height = o.height;
        if (!height) {
            try {
                height = frame.contentWindow.document.documentElement.scrollHeight + modal.bar.outerHeight() + 10;
            } catch (e) {
                height = 0;
            }
            height = Math.max(height, o.minHeight || 200);
        }
        box.css({ width: Math.min(width, maxWidth), height: Math.min(height, maxHeight) });
    }

    window.AhModal = {
        /* Opens url in an iframe dialog. onClose: {refreshOnClose | redirectToOnClose |
           updateOnClose: [ids] | partialrender: {selector, headerArgs} | onClose: fn}; args: {width,
           height}. Returns false, so an onclick can return it. */
        Create: function (url, onClose, args) {
            args = args || {};
            var name = 'ahmodal' + (++modalCount) + '_' + new Date().getTime();
            var overlay = $('<div class="ah-modal-overlay"></div>');
            var box = $('<div class="ah-modal" role="dialog"></div>').appendTo(overlay);
            var bar = $('<div class="ah-modal-titlebar"><span class="ah-modal-title"></span><a class="ah-modal-help" target="_blank" style="display:none">Help</a><a href="#" class="ah-modal-close" title="Close">&times;</a></div>').appendTo(box);
            var frame = $('<iframe class="ah-modal-frame" frameborder="0"></iframe>').attr('name', name).appendTo(box);
            var modal = { name: name, overlay: overlay, box: box, bar: bar, frame: frame, onClose: onClose || {}, size: { width: args.width, height: args.height } };
            modals.push(modal);

            bar.find('.ah-modal-close').on('click', function () {
                closeModal(modal);
                return false;
            });
            frame.on('dialogclose', function (e, data) {
                closeModal(modal);
                if (data && data.refreshOnClose)
                    reloadPage();
            });
            frame.on('load', function () {
                try {
                    bar.find('.ah-modal-title').text(frame[0].contentWindow.document.title || '');
                } catch (e) {
                }
                sizeModal(modal);
            });

            overlay.appendTo(document.body);
            sizeModal(modal);
            frame.attr('src', url);
            return false;
        },

        /* Called by the page inside the dialog (inedojq_initmodal) with its sizes and help link. */
        Init: function (name, options) {
            var modal = findModal(name);
            if (!modal)
                return;
            options = options || {};
            modal.size = {
                width: modal.size.width || options.width,
                height: modal.size.height || options.height,
                minWidth: options.minWidth,
                minHeight: options.minHeight
            };
            if (options.helpUrl)
                modal.bar.find('.ah-modal-help').attr('href', options.helpUrl).show();
            sizeModal(modal);
        },

        Close: function (name) {
            var modal = findModal(name);
            if (modal)
                closeModal(modal);
        }
    };

    /* Called by the close-modal page inside the dialog once its work is done. */
    window.inedojq_closeModal = function (args, refresh, redirectUrl) {
        var modal = findModal(null);
        if (modal)
            completeModal(modal, args, refresh, redirectUrl);
        else if (redirectUrl)
            window.location.href = redirectUrl;
        else
            reloadPage();
    };

    // ---- validation ---------------------------------------------------------------------------

    var validationTypes = {
        1: { test: /^[-+]?\d+$/, text: 'must be an Integer' },
        2: { test: /^[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?$/, text: 'must be a number' },
        3: { test: function (v) { return !isNaN(Date.parse(v)); }, text: 'must be a date' },
        4: { test: /^\+?0*[1-9]\d*$/, text: 'must be a positive Integer' },
        5: { test: /^\+?\d+$/, text: 'must be a non-negative Integer' }
    };

    function showValidationMessage(input, message) {
        var $input = $(input);
        $input.addClass('validation-failed');
        var next = $input.next('.validation-error.ah-client');
        if (!next.length)
            next = $('<span class="validation-error ah-client"></span>').insertAfter($input);
        next.text(message);
    }

    function clearValidationMessage(input) {
        $(input).removeClass('validation-failed').next('.validation-error.ah-client').remove();
    }

    function validateInput(input) {
        var rules = parseJson(input.getAttribute('data-ahvalidator')) || {};
        var $input = $(input);
        if (input.disabled || !$input.is(':visible') && !$input.is('input[type=hidden]') || $input.closest('.hideable-hidden').length)
            return null;

        var value = $input.val() || '';
        var name = rules.FieldName || 'Field';
        if (rules.Required && !$input.closest('.hideable-notrequired').length && !$.trim(value))
            return name + ' is required.';
        if (!value)
            return null;
        if (rules.MaxLength > 0 && value.length > rules.MaxLength)
            return name + ' exceeds Maximum Length of ' + rules.MaxLength + '.';
        var type = validationTypes[rules.Type];
        if (type && !(type.test.test ? type.test.test(value) : type.test(value)))
            return name + ' ' + type.text + '.';
        if (rules.Pattern && !new RegExp(rules.Pattern).test(value))
            return name + ' is not in the expected format.';
        return null;
    }

    function validateForm(form) {
        var valid = true;
        $(form).find('[data-ahvalidator]').each(function () {
            var message = validateInput(this);
            if (message) {
                showValidationMessage(this, message);
                valid = false;
            } else {
                clearValidationMessage(this);
            }
        });
        return valid;
    }

    /* Shows the results the server wrote on the inputs it validated: {IsValid, Message}. */
    function showServerResults(root) {
        $(root).find('[data-ahvalidationresults],[inedojq-validationresults]').each(function () {
            var results = parseJson(this.getAttribute('data-ahvalidationresults') || this.getAttribute('inedojq-validationresults'));
            if (results && results.IsValid === false)
                showValidationMessage(this, results.Message || 'The value is not valid.');
        });
    }

    window.AhValidation = {
        InitializeForms: function () {
            $('form').each(function () {
                var form = this;
                if ($(form).data('ahValidation'))
                    return;
                $(form).data('ahValidation', true);
                $(form).on('submit', function (e) {
                    if ($(form).data('ahSkipValidation')) {
                        $(form).data('ahSkipValidation', false);
                    } else if (!validateForm(form)) {
                        e.preventDefault();
                        return false;
                    }
                    // Marks the page as posting back, which a page's leave prompt lets through.
                    if (!$(form).find('[name=__AhTrigger]').length)
                        $('<input type="hidden" name="__AhTrigger" />').appendTo(form);
                    return true;
                });
                $(form).on('change', '[data-ahvalidator]', function () {
                    if ($(this).hasClass('validation-failed') && !validateInput(this))
                        clearValidationMessage(this);
                });
            });
            showServerResults(document);
        },

        /* Submits the form that holds the element, as an auto-posting control does. */
        Submit: function (element, validate) {
            var form = $(element).closest('form');
            if (!form.length)
                form = $('form').first();
            if (validate === false)
                form.data('ahSkipValidation', true);
            form.submit();
        },

        Validate: function (form) {
            return validateForm(form || $('form')[0]);
        }
    };

    /* WebForms-style postback; simple pages pass form.submit() instead, so this only posts the
       target and argument with the first form. */
    if (!window.__doPostBack) {
        window.__doPostBack = function (target, argument) {
            var form = $('form').first();
            $.each({ __EVENTTARGET: target, __EVENTARGUMENT: argument }, function (name, value) {
                var field = form.find('input[name=' + name + ']');
                if (!field.length)
                    field = $('<input type="hidden" />').attr('name', name).appendTo(form);
                field.val(value || '');
            });
            form.submit();
        };
    }

    // ---- hideable parts -----------------------------------------------------------------------

    function inputValue(el) {
        var $el = $(el);
        if ($el.is(':checkbox,:radio'))
            return $el.is(':checked') ? ($el.is(':checkbox') ? 'checked' : $el.val()) : '';
        if ($el.is('input,select,textarea'))
            return $el.val();
        var checked = $el.find('input:checked');
        return checked.length ? checked.val() : $el.find('input,select,textarea').first().val();
    }

    function isChecked(el) {
        var $el = $(el);
        return $el.is(':checkbox,:radio') ? $el.is(':checked') : $el.find('input:checked').length > 0;
    }

    function matches(rule) {
        var el = document.getElementById(rule.id);
        if (!el)
            return false;
        var value = inputValue(el);
        if ($.isArray(value))
            return $.inArray(rule.value, value) >= 0;
        return (value == null ? '' : String(value)) === (rule.value == null ? '' : String(rule.value));
    }

    function applyHideable(div) {
        var rules = parseJson(div.getAttribute('data-hideable')) || [];
        // Shown while any one showif rule matches (a page adds one per value), no hideif rule matches and
        // every showifchecked input is checked.
        var shown = true, showIf = null, notRequired = false;
        $.each(rules, function (i, rule) {
            var el = document.getElementById(rule.id);
            if (rule.type === 'showif')
                showIf = showIf || matches(rule);
            else if (rule.type === 'hideif')
                shown = shown && !matches(rule);
            else if (rule.type === 'showifchecked')
                shown = shown && !!el && isChecked(el);
            else if (rule.type === 'notrequiredif')
                notRequired = notRequired || matches(rule);
        });
        shown = shown && showIf !== false;

        var $div = $(div);
        $div.toggle(shown).toggleClass('hideable-hidden', !shown).toggleClass('hideable-notrequired', notRequired);
        $div.find('[required],[data-ahrequired]').each(function () {
            var $input = $(this);
            if (!$input.is('[data-ahrequired]'))
                $input.attr('data-ahrequired', 'required');
            if (shown && !notRequired)
                $input.attr('required', 'required');
            else
                $input.removeAttr('required');
        });
    }

    function initializeHideables(root) {
        $(root).find('.hideable[data-hideable]').addBack('.hideable[data-hideable]').each(function () {
            var div = this;
            var rules = parseJson(div.getAttribute('data-hideable')) || [];
            $.each(rules, function (i, rule) {
                $(document.getElementById(rule.id)).on('change keyup click', function () {
                    applyHideable(div);
                });
            });
            applyHideable(div);
        });
    }

    // ---- select2 and autocomplete glue ----------------------------------------------------------

    /* select2 3.x refuses callback/tags options on a <select>; such selects become the hidden
       input select2 works on, with the same id and name, whose options are the initial data. */
    function selectToInput($select, options, callback, tags) {
        var multiple = $select.prop('multiple');
        var data = $select.find('option').map(function () {
            return this.value ? { id: this.value, text: $(this).text() } : null;
        }).get();
        var selected = $select.find('option:selected').map(function () {
            return this.value ? { id: this.value, text: $(this).text() } : null;
        }).get();
        var input = $('<input type="hidden" />').attr({ id: $select.attr('id'), name: $select.attr('name'), 'class': $select.attr('class') });
        input.val($.map(selected, function (s) { return s.id; }).join(','));
        $select.replaceWith(input);

        options.multiple = multiple;
        options.initSelection = function (element, cb) {
            cb(multiple ? selected : selected[0] || null);
        };
        if (callback) {
            options.query = function (q) {
                AhWeb.Callback(input.attr('id'), callback, q.term).done(function (result) {
                    q.callback({ results: result && result.results || [] });
                }).fail(function () {
                    q.callback({ results: [] });
                });
            };
        } else {
            options.data = data;
        }
        if (tags) {
            options.createSearchChoice = function (term) {
                return { id: term, text: term };
            };
        }
        if (multiple) {
            input.closest('form').on('submit', function () {
                var name = input.attr('name');
                if (!name)
                    return;
                $.each((input.val() || '').split(','), function (i, value) {
                    if (value)
                        $('<input type="hidden" />').attr('name', name).val(value).insertAfter(input);
                });
                input.removeAttr('name');
            });
        }
        return input;
    }

    function wrapSelect2() {
        var original = $.fn.select2;
        if (!original || original.ahGlue)
            return;

        var glue = function (options) {
            if (!$.isPlainObject(options))
                return original.apply(this, arguments);

            return this.each(function () {
                var o = $.extend({}, options);
                var callback = o.callback, autoPostBack = o.autoPostBack, tags = o.tags;
                delete o.callback;
                delete o.autoPostBack;
                delete o.tags;
                $.each(o, function (key, value) {
                    if (value == null)
                        delete o[key];
                });

                var target = $(this);
                if (target.is('select') && (callback || tags))
                    target = selectToInput(target, o, callback, tags);
                original.call(target, o);
                if (autoPostBack) {
                    target.on('change', function () {
                        AhValidation.Submit(this, false);
                    });
                }
            });
        };
        $.extend(glue, original);
        glue.ahGlue = true;
        $.fn.select2 = glue;
    }

    function initializeAutocomplete(root) {
        if (!$.fn.autocomplete)
            return;
        $(root).find('input[data-callback=autocomplete]').each(function () {
            var input = $(this);
            if (!this.id || input.data('ahAutocomplete'))
                return;
            input.data('ahAutocomplete', true);
            input.autocomplete({
                minLength: 0,
                source: function (request, response) {
                    AhWeb.Callback(input.attr('id'), 'autocomplete', request.term).done(function (values) {
                        response(values || []);
                    }).fail(function () {
                        response([]);
                    });
                }
            });
        });
    }

    function initializeContent(root) {
        initializeHideables(root);
        initializeAutocomplete(root);
        showServerResults(root);
    }

    wrapSelect2();
    $(function () {
        wrapSelect2();
        initializeHideables(document);
        initializeAutocomplete(document);
    });
})(jQuery);
