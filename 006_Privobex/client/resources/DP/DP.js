/* The web application's path (DpShimCR) for the library's /resources/scripts/DP.js. */
document.write('<script type="text/javascript" src="/resources/scripts/DP.js"><\/script>');
