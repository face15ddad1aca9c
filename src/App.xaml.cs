using System;
using System.Windows;

namespace GarlaRia
{
    public class App : Application
    {
        public void InitializeComponent() {
            this.StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
        }

        [STAThread]
        public static void Main() {
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }

    /// <summary>Launcher text in Spanish and English, kept in one place.</summary>
    public static class AppStrings
    {
        public static bool IsSpanish { get; private set; } = true;

        /// <summary>Raised when the language is switched, so the window can refresh its labels.</summary>
        public static event Action? LanguageChanged;

        public static void SetLanguage(bool spanish)
        {
            IsSpanish = spanish;
            LanguageChanged?.Invoke();
        }

        private static string S(string es, string en) => IsSpanish ? es : en;

        public static string Connecting => S("Conectando...", "Connecting...");
        public static string Checking => S("Verificando archivos...", "Checking files...");
        public static string NotInstalled => S("No instalado", "Not installed");
        public static string UpdateAvailable => S("Actualización disponible", "Update available");
        public static string UpToDate => S("Listo para jugar", "Ready to play");
        public static string Offline => S("Sin conexión con el servidor de actualizaciones", "Cannot reach the update server");
        public static string OfflinePlay => S("Sin conexión: se usará la versión instalada", "Offline: the installed version will be used");
        public static string ClientRunning => S("Cierra el cliente para actualizarlo.", "Close the client to update it.");
        public static string BtnInstall => S("⬇  INSTALAR", "⬇  INSTALL");
        public static string BtnUpdate => S("⬆  ACTUALIZAR", "⬆  UPDATE");
        public static string BtnPlay => S("▶  JUGAR", "▶  PLAY");
        public static string BtnRetry => S("⟳  REINTENTAR", "⟳  RETRY");
        public static string BtnWorking => S("…", "…");
        public static string Downloading => S("Descargando", "Downloading");
        public static string Extracting => S("Extrayendo...", "Extracting...");
        public static string Installed => S("¡Listo!", "Done!");
        public static string FilesToUpdate(int n, double mb) =>
            S($"{n} archivo(s) para actualizar ({mb:0.0} MB)", $"{n} file(s) to update ({mb:0.0} MB)");
        public static string ErrorPrefix => "Error: ";
        public static string NewsTitle => S("NOVEDADES", "NEWS");
        public static string NoNews => S("Sin novedades", "No news");
        public static string NoNewsSummary => S("Visita la web para más información.", "Visit the website for more info.");
        public static string SiteBtn => S("Web", "Website");
        public static string DiscordBtn => S("Discord", "Discord");
        public static string CheckUpdates => S("Buscar actualizaciones del launcher", "Check for launcher updates");
        public static string ClientDescription => S(
            "Cliente oficial de Lorsavio: Helper, Cavebot, Supreme Tasks y todos los gráficos del servidor.",
            "Official Lorsavio client: Helper, Cavebot, Supreme Tasks and every server graphic.");
        public static string OpenFolder => S("Abrir carpeta del cliente", "Open client folder");
        public static string Verify => S("Verificar archivos", "Verify files");
        public static string Tagline => S("BIENVENIDO A LORSAVIO", "WELCOME TO LORSAVIO");
        public static string CoinsBtn => S("Lorsavio Coins", "Lorsavio Coins");
        public static string GraphicsMode => S("MODO GRÁFICO", "GRAPHICS MODE");
        public static string Recommended => S("Recomendado", "Recommended");
        public static string Experimental => S("Experimental", "Experimental");
        public static string OpenGlTip => S("OpenGL: funciona en todos los equipos.", "OpenGL: works on every computer.");
        public static string VulkanTip => S("Vulkan: motor nuevo, puede ir más fluido en tarjetas modernas. Se aplica al abrir el cliente.", "Vulkan: new engine, can be smoother on modern graphics cards. Applied when the client starts.");
        public static string Footer => S("LORSAVIO TIBIA CLIENT · ACTUALIZACIÓN SEGURA", "LORSAVIO TIBIA CLIENT · SECURE UPDATES");
        public static string OnlineLabel => "ONLINE";
        public static string ServerOffline => "OFFLINE";
        public static string LauncherUpdateTitle => S("Actualización del launcher", "Launcher update");
        public static string LauncherUpdateAsk(string v) => S(
            "Hay una nueva versión del launcher (v" + v + ").\n¿Actualizar ahora? Se reiniciará solo.",
            "A new launcher version is available (v" + v + ").\nUpdate now? It will restart by itself.");
        public static string LauncherUpToDate(string v) => S(
            "El launcher está actualizado (v" + v + ").",
            "The launcher is up to date (v" + v + ").");
        public static string LauncherUpdateFailed => S("No se pudo actualizar el launcher", "Could not update the launcher");
        public static string Updating => S("Actualizando launcher...", "Updating launcher...");
    }
}
