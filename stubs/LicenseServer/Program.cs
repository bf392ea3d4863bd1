// Stand-in: ürünün gerçek lisans sunucusu burada yok; bu küçük uygulama onun yerine durur.
// Her iki uç da her zaman 403 ile reddeder: hiçbir ayar, tarih veya test onu kabul ettiremez.
var app = WebApplication.CreateBuilder(args).Build();

IResult Refuse() => Results.Json(new { error = "Lisans kodu geçersiz." }, statusCode: 403);

app.MapPost("/activate", Refuse);
app.MapPost("/status", Refuse);

app.Run();
