namespace NorroRia.Ui;

/// <summary>
/// 開発用の入力面。本番ビルドでは常に非表示。
/// </summary>
public static class DevUi
{
    const string PrefKey = "dev_ui_release_look";
#if JOGMODE
public const bool Built = true;
    static bool? _releaseLook;
    public static bool ReleaseLook
    {
        get => _releaseLook ??= Preferences.Default.Get(PrefKey, false);
        set
        {
            if (ReleaseLook == value) return;
            _releaseLook = value;
            Preferences.Default.Set(PrefKey, value);
            Refresh();
            Changed?.Invoke();
        }
    }
    public static bool Visible => !ReleaseLook;
#else
public const bool Built = false;
static bool? _releaseLook;
public static bool ReleaseLook { get => false; set { } }
public static bool Visible => false;
#endif

    /// <summary>見た目だけの切替を画面へ通知する。</summary>
    public static event Action? Changed;

    static readonly List<WeakReference<VisualElement>> _marked = new();

   
    public static T Mark<T>(T view) where T : VisualElement
    {
        view.IsVisible = Visible; 
        lock (_marked)
        {
            _marked.RemoveAll(w => !w.TryGetTarget(out _));
            _marked.Add(new WeakReference<VisualElement>(view));
        }
        return view;
    }

  
    public static bool IsMarked(VisualElement view)
    {
        lock (_marked)
            return _marked.Any(w => w.TryGetTarget(out var v) && v == view);
    }

    static void Refresh()
    {
        List<VisualElement> live;
        lock (_marked)
            live = _marked.Select(w => w.TryGetTarget(out var v) ? v : null).OfType<VisualElement>().ToList();
        if (MainThread.IsMainThread)
            Apply();
        else
            MainThread.BeginInvokeOnMainThread(Apply);
        void Apply() { foreach (var v in live) v.IsVisible = Visible; }
    }
}
