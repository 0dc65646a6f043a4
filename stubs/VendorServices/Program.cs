// Stand-in for the vendor's services that OtterConfig.ServiceUrls names, for tries on this machine:
// the licence activation and licence request services always refuse; the product update feed answers
// that the caller's own version is the latest; the news feed has no items.
var app = WebApplication.Create(args);

app.MapPost("/services/v1/activate", () => Results.Text("Licence activation is refused by this stand-in.", statusCode: 403));
app.MapPost("/services/v1/request-keys", () => Results.Text("Licence requests are refused by this stand-in.", statusCode: 403));
app.MapPost("/services/legacy/updates/otter", (string? ver) =>
    Results.Text(new System.Xml.Linq.XElement("otter", new System.Xml.Linq.XAttribute("currentVersion", ver ?? "0.0.0")).ToString(), "text/xml"));
app.MapGet("/rss.xml", () =>
    Results.Text("<rss version=\"2.0\"><channel><title>News</title></channel></rss>", "application/rss+xml"));

app.Run();
