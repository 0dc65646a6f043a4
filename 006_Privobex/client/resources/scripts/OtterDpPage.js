/* Otter's DP pages: an element with class dp-post posts the page's DP model (the one bound to
   #dp-root) to its PostUrl; the answer's RedirectUrl, if any, is followed, else the page reloads. */
jQuery(function ($) {
    'use strict';
    $(document).on('click', '.dp-post', function () {
        var root = document.getElementById('dp-root');
        var context = root && window.ko && window.DpContext ? DpContext.FromModel(ko.dataFor(root)) : null;
        if (!context)
            return true;
        context.Post().done(function (answer) {
            window.location.href = answer && answer.RedirectUrl || window.location.href.split('#')[0];
        });
        return false;
    });
});
