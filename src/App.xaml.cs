/*
 * Sets up a dark-only app and its main window. The constructor creates the storage folders,
 * excludes rebuildable files from backup, and starts a cleanup of leftover downloads on a
 * background task. CreateWindow hooks the window's lifecycle events: Stopped suspends the engine
 * and marks the log as background, Resumed reverses both and notifies CrashUpload, and Destroying
 * records a clean exit. It then chooses the first window size.
 */
using NorroRia.Diagnostics;
using NorroRia.Storage;

namespace NorroRia
{
    public partial class App : Microsoft.Maui.Controls.Application
    {
        // 最初の窓の大きさ（論理ポイント）
        private const double FirstWindowWidth = 1280;
        private const double FirstWindowHeight = 800;

        public App()
        {
            InitializeComponent();

            // 表示はダークだけ
            UserAppTheme = AppTheme.Dark;

            // Folders are created before the backup exclusion and the cleanup that follow, which
            // work on them.
            AppStoragePaths.EnsureAllExist();

            AppStoragePaths.ExcludeRegenerableFromBackup();
            // The task is discarded, so the constructor never waits for the cleanup and does not
            // observe its exceptions.
            _ = Task.Run(() => AssetDownloads.CleanUpLeftovers());
        }

        /// <summary>
        /// 窓が作られたときの処置。裏・前面・終了の受け口と、最初の大きさの決定。
        /// </summary>
        protected override Microsoft.Maui.Controls.Window CreateWindow(IActivationState? activationState)
        {
            var window = new Microsoft.Maui.Controls.Window(new AppShell());

            // 裏・前面
            window.Stopped += (_, _) =>
            {
                System.Console.WriteLine("[Lifecycle] 裏へ回った（Window.Stopped）→ 3D の描画を止める");
                HostRuntimeState.SetEngineSuspended(true);
                AppLog.SetForeground(false);
            };
            window.Resumed += (_, _) =>
            {
                System.Console.WriteLine("[Lifecycle] 前面へ戻った（Window.Resumed）→ 3D の描画を再開");
                HostRuntimeState.SetEngineSuspended(false);
                AppLog.SetForeground(true);
                // CrashUpload is notified only on return to the foreground, never on Stopped.
                CrashUpload.OnForeground();
            };

            // 終了（窓を閉じる）
            window.Destroying += (_, _) => AppLog.MarkCleanExit("窓が閉じる");

            ApplyFirstWindowSize(window);
            return window;
        }

        private static void ApplyFirstWindowSize(Microsoft.Maui.Controls.Window window)
        {
            // OS が前の窓の大きさを覚えているか
            var rememberedBefore = Microsoft.Maui.Storage.Preferences.Default.ContainsKey("NSWindow Frame MainSceneWindow");
            var firstWindowRequested = System.Environment.GetEnvironmentVariable("EVSALIA_FIRST_WINDOW");
            // A remembered frame with EVSALIA_FIRST_WINDOW set to "1" still opens at 1280×800.
            // Any other value, or none, keeps the remembered frame.
            var useRemembered = rememberedBefore && firstWindowRequested != "1";

            System.Console.WriteLine($"[Layout] 窓：前の大きさを{(useRemembered ? "覚えている（OS に任せる）" : "覚えていない → 1280×800 で開く")}");

            if (useRemembered)
            {
                return;
            }

            // 窓が確定してから大きさを入れる（CreateWindow の中では、この窓はまだ画面に出ていない）
            window.Created += (_, _) =>
            {
                // Dispatching puts the size change on the window's dispatcher after Created has
                // fired.
                window.Dispatcher.Dispatch(() =>
                {
                    window.Width = FirstWindowWidth;
                    window.Height = FirstWindowHeight;
                    System.Console.WriteLine($"[Layout] 窓を 1280×800 にした：{window.Width:0}×{window.Height:0}");
                });
            };
        }
    }
}
