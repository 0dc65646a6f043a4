/* The web application's path (DpShimCR) for the library's /resources/scripts/dp-content.js. */
document.write('<script type="text/javascript" src="/resources/scripts/dp-content.js"><\/script>');
