/* $(div).inedojq_TabbedContainer(): the container's first child is its tab strip; tab N shows
   content div N (the divs after the strip) and hides the others. */
(function ($) {
    'use strict';

    $.fn.inedojq_TabbedContainer = function () {
        return this.each(function () {
            var container = $(this);
            var strip = container.children().first();
            var tabs = strip.find('li');
            var panels = container.children('div').not(strip);

            function show(index) {
                tabs.removeClass('current-tab').eq(index).addClass('current-tab');
                panels.hide().eq(index).show();
            }

            tabs.each(function (index) {
                $(this).find('a').first().on('click', function () {
                    show(index);
                    return false;
                });
            });
            var current = tabs.index(tabs.filter('.current-tab'));
            show(current >= 0 ? current : 0);
        });
    };
})(jQuery);
