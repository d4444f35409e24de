// Stand-in for CollageToPDF's licence server, which can't be had here. It answers every endpoint
// that LicenseService calls, in the same JSON shape, and always refuses: no licence is valid, no
// demo or serial is activated and no demo is recovered.
// Start: dotnet run --project stubs/LicenseServer -- http://127.0.0.1:5080/
const string Refusal = "Servidor de licencias de prueba: no se activan licencias.";

var app = WebApplication.Create();

app.MapPost("/api/licencia/validar", () => new { valido = false, mensaje = "Licencia no válida." });
app.MapPost("/api/demo/activar", () => new { valido = false, mensaje = Refusal });
app.MapPost("/api/licencia/activar", () => new { exito = false, mensaje = Refusal });
app.MapPost("/api/demo/recuperar", () => new { tiene_licencia = false, activo = false });
app.MapGet("/api/health", () => new { status = "ok" });

app.Run(args.FirstOrDefault() ?? "http://127.0.0.1:5080/");
