/* RestartMan.Restart(restartUrl, done): posts to the restart URL, then waits until the web
   application answers again and calls done (by default the page reloads). */
var RestartMan = (function ($) {
    'use strict';

    function waitForServer(done, tries) {
        setTimeout(function () {
            $.ajax({ url: '/health', type: 'GET', cache: false }).done(function () {
                done();
            }).fail(function () {
                if (tries > 0)
                    waitForServer(done, tries - 1);
                else
                    done();
            });
        }, 2000);
    }

    return {
        Restart: function (restartUrl, done) {
            done = done || function () {
                window.location.href = window.location.href.split('#')[0];
            };
            $('body').addClass('ah-working');
            $.ajax({ url: restartUrl, type: 'POST' }).always(function () {
                waitForServer(done, 60);
            });
        }
    };
})(jQuery);
