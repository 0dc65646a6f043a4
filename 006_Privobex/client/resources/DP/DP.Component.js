/* The web application's path (DpShimCR) for the library's /resources/scripts/DP.Component.js. */
document.write('<script type="text/javascript" src="/resources/scripts/DP.Component.js"><\/script>');
