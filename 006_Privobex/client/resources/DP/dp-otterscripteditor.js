/* The web application's path (DpShimCR) for the library's /resources/scripts/dp-otterscripteditor.js. */
document.write('<script type="text/javascript" src="/resources/scripts/dp-otterscripteditor.js"><\/script>');
