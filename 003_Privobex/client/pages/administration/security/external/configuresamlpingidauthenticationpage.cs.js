var ConfigureSamlPingIdAuthenticationPage = {
    Init: function () {
        $(function () {
            var $tab = $('#step2_tab a');
            if (!$tab.length || !$.fn.inedojq_TabbedContainer)
                return;
            $('#btnStep1OfTheNext').click(function () {
                $tab.click();
                return false;
            });
        });
    }
};
