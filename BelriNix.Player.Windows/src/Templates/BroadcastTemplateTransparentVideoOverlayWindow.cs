/*
 * Plays a local video template inside a transparent WebView2 layered over WPF content, driven by a
 * generated HTML page that is written next to the media file. PrepareAsync sets up the browser
 * once and restricts its navigation. PreloadTemplateAsync navigates to the page for a path and
 * polls flags on the page body until the first frame is decoded. PresentFirstFrameAsync then
 * restarts playback, waits for the page's presentation flag, lets the caller confirm the handoff,
 * reveals the video and slides it in. HideTemplate and HideImmediately pause the video without
 * unloading it, so the same path can be presented again without another preload.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BelriNix.Application.Models;
using BelriNix.Player.Windows.YouTube;

namespace BelriNix.Player.Windows.Templates;

internal sealed class BroadcastTemplateTransparentVideoOverlayWindow : Grid
{
    private const string PlayerFileName = ".norrovio-template-overlay.html";
    /// <summary>
    /// The page reads its media from the `file` query parameter, resolved relative to the page
    /// itself. It exposes norrovioPlay and norrovioPause on window and reports state through body
    /// dataset flags (mediaReady, mediaError, presentationReady, presentationError), which the C#
    /// side polls. The video starts at opacity 0, so it stays invisible until the host sets it to
    /// 1.
    /// </summary>
    private const string PlayerHtml =
        "<!doctype html><html><head><meta charset=\"utf-8\"><style>\n" +
        "html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent}\n" +
        "video{position:fixed;inset:0;width:100%;height:100%;object-fit:fill;background:transparent;opacity:0}\n" +
        "</style></head><body><script>\n" +
        "(()=>{\n" +
        "  const query=new URLSearchParams(location.search), file=query.get('file')||'';\n" +
        "  const video=document.createElement('video');\n" +
        "  video.src=new URL(file,location.href).href; video.autoplay=false; video.muted=true; video.volume=0;\n" +
        "  // O rodízio do player controla quando este template entra e sai. O vídeo não pode\n" +
        "  // repetir por conta própria: quando a duração da mídia coincide com a duração de\n" +
        "  // exibição, o loop reinicia um instante antes da troca e parece uma travada.\n" +
        "  video.loop=false; video.playsInline=true; video.preload='auto';\n" +
        "  video.disablePictureInPicture=true; video.controls=false;\n" +
        "  document.body.dataset.renderer='direct';\n" +
        "  document.body.dataset.performanceMode='Direto';\n" +
        "  // loadeddata confirma que o primeiro quadro já foi carregado pelo decodificador. Esperar\n" +
        "  // requestVideoFrameCallback aqui trava em alguns WebView2 quando a janela está invisível\n" +
        "  // durante o preload, pois o Chromium suspende a composição de quadros ocultos.\n" +
        "  video.addEventListener('loadeddata',()=>document.body.dataset.mediaReady='1');\n" +
        "  video.addEventListener('error',()=>document.body.dataset.mediaError=String(video.error?.code||'unknown'));\n" +
        "  // Cada nova entrada começa no primeiro quadro e toca uma única vez. Caso a janela\n" +
        "  // tenha sido pausada no meio em uma apresentação anterior, não retomamos daquele ponto.\n" +
        "  window.norrovioPlay=async()=>{\n" +
        "    document.body.dataset.presentationReady='0';\n" +
        "    document.body.dataset.presentationError='';\n" +
        "    video.style.opacity='0';\n" +
        "    video.pause();\n" +
        "    try{\n" +
        "      // A promessa de play pode resolver antes de um seek para zero terminar. Nesse caso o\n" +
        "      // callback entrega o último quadro armazenado (normalmente no meio/fim do template),\n" +
        "      // ele aparece por um instante e logo depois o vídeo reinicia. A troca só é liberada\n" +
        "      // depois do seek e de um quadro efetivamente decodificado no início da mídia.\n" +
        "      if(video.currentTime>.04){\n" +
        "        await new Promise(resolve=>{\n" +
        "          let done=false;\n" +
        "          const finish=()=>{if(done)return;done=true;video.removeEventListener('seeked',finish);resolve()};\n" +
        "          video.addEventListener('seeked',finish,{once:true});\n" +
        "          video.currentTime=0;\n" +
        "          setTimeout(finish,750);\n" +
        "        });\n" +
        "      }else video.currentTime=0;\n" +
        "      await video.play();\n" +
        "      // Confirma somente que o quadro foi decodificado. A revelação pertence ao host C# e\n" +
        "      // acontece depois que a camada anterior sai; misturar as duas etapas deixava o novo\n" +
        "      // vídeo aparecer antes do handoff e impossibilitava manter o compositor ativo.\n" +
        "      const reveal=()=>{document.body.dataset.presentationReady='1'};\n" +
        "      if(typeof video.requestVideoFrameCallback==='function') video.requestVideoFrameCallback(reveal);\n" +
        "      else requestAnimationFrame(()=>requestAnimationFrame(reveal));\n" +
        "    }catch{document.body.dataset.presentationError='play'}\n" +
        "  };\n" +
        "  window.norrovioPause=()=>video.pause();\n" +
        "  document.body.append(video);\n" +
        "  // O preload deve apenas aquecer o decodificador. Iniciar a reprodução aqui fazia o vídeo\n" +
        "  // avançar escondido e depois exigia um seek concorrente quando a camada era apresentada.\n" +
        "  // Em arquivos maiores isso aparecia como congelamento ou salto de posição no primeiro uso.\n" +
        "  video.load();\n" +
        "})();\n" +
        "</script></body></html>";

    /// <summary>
    /// Set to true only after the reveal in PresentFirstFrameAsync, and back to false in
    /// HideImmediately. It decides whether preparation and preload force Opacity to 0, and whether
    /// HideTemplate animates.
    /// </summary>
    public bool IsPresented { get; private set; }
    /// <summary>
    /// Ready means preparation finished, the layer is not closed, and CoreWebView2 can be read. If
    /// reading it throws InvalidOperationException, the layer counts as not ready instead of
    /// failing.
    /// </summary>
    public bool IsReady
    {
        get
        {
            if (!_ready || _closed) return false;
            try { return _webView.CoreWebView2 is not null; }
            catch (InvalidOperationException) { return false; }
        }
    }
    /// <summary>
    /// Both sides are compared as full paths, ignoring case, so a relative path and its absolute,
    /// differently cased form match the same loaded template.
    /// </summary>
    public bool IsTemplateReady(string path) => IsReady && _mediaReady
        && string.Equals(_loadedPath, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the composition variant with a transparent default background so the page blends with
    /// the WPF content beneath. It never takes focus or mouse input.
    /// </summary>
    private readonly Microsoft.Web.WebView2.Wpf.WebView2CompositionControl _webView = new()
    {
        DefaultBackgroundColor = System.Drawing.Color.Transparent,
        Focusable = false,
        IsHitTestVisible = false
    };
    /// <summary>
    /// Applied only to the web view's RenderTransform, so the slides move the video while the Grid
    /// itself stays in place.
    /// </summary>
    private readonly TranslateTransform _motion = new();
    /// <summary>
    /// Allows one preload at a time, so two navigations and polling loops never interleave on the
    /// single WebView.
    /// </summary>
    private readonly SemaphoreSlim _preloadGate = new(1, 1);
    private bool _ready;
    private bool _mediaReady;
    private bool _closed;
    /// <summary>
    /// Caches the one initialization so concurrent callers share it. It is reset to null on
    /// failure, so a later call can retry.
    /// </summary>
    private Task? _prepareTask;
    private string? _loadedPath;
    private string? _playerPageUri;
    /// <summary>
    /// Both the entry and the exit slide take 1.3 seconds.
    /// </summary>
    private static readonly Duration MotionDuration = new(TimeSpan.FromMilliseconds(1_300));

    /// <summary>
    /// Starts invisible and ignores hit testing. Opacity becomes 1 only during presentation.
    /// </summary>
    public BroadcastTemplateTransparentVideoOverlayWindow()
    {
        Background = Brushes.Transparent;
        IsHitTestVisible = false;
        _webView.RenderTransform = _motion;
        Opacity = 0;
        Children.Add(_webView);
    }

    public Task PrepareAsync()
    {
        if (IsReady) return Task.CompletedTask;
        return _prepareTask ??= PrepareCoreAsync();
    }

    private async Task PrepareCoreAsync()
    {
        try
        {
            Opacity = 0;
            UpdateLayout();
            // Passing the shared environment means this layer uses the same browser environment
            // that SharedWebView2Environment returns to its other callers.
            await _webView.EnsureCoreWebView2Async(await SharedWebView2Environment.GetAsync());
            var core = _webView.CoreWebView2 ?? throw new InvalidOperationException("O componente de vídeo não foi inicializado.");
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Permission requests are denied and new-window requests are swallowed. Navigation is
            // cancelled unless it targets about:blank or a URI starting with the current player
            // page URI. Load sets _playerPageUri before calling Navigate, so its own navigation
            // passes this check.
            core.PermissionRequested += (_, args) => args.State =
                Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
            core.NewWindowRequested += (_, args) => args.Handled = true;
            core.NavigationStarting += (_, args) =>
            {
                if (args.Uri != "about:blank" && (_playerPageUri is null
                    || !args.Uri.StartsWith(_playerPageUri, StringComparison.OrdinalIgnoreCase)))
                    args.Cancel = true;
            };
            _ready = true;
        }
        catch { _prepareTask = null; throw; }
        finally { if (!IsPresented) Opacity = 0; }
    }

    public async Task PreloadTemplateAsync(
        string path, TemplateVideoViewportSettings settings, CancellationToken token)
    {
        await PrepareAsync();
        token.ThrowIfCancellationRequested();
        await _preloadGate.WaitAsync(token);
        Microsoft.Web.WebView2.Core.CoreWebView2? core = null;
        EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs>? navigationCompleted = null;
        try
        {
            // Returns early when the same path is already decoded. The finally block still
            // releases the gate.
            if (IsTemplateReady(path)) return;
            if (_closed) throw new ObjectDisposedException(nameof(BroadcastTemplateTransparentVideoOverlayWindow));
            if (!IsPresented) Opacity = 0;
            // Continuations run asynchronously so awaiting code does not run inline inside the
            // NavigationCompleted handler.
            var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            navigationCompleted = (_, args) =>
            {
                if (args.IsSuccess) completed.TrySetResult();
                else completed.TrySetException(new InvalidOperationException(
                    "Não foi possível preparar o template em vídeo."));
            };
            core = _webView.CoreWebView2 ?? throw new InvalidOperationException(
                "O componente de vídeo não foi inicializado.");
            core.NavigationCompleted += navigationCompleted;
            // Load returns false when this path was already navigated to but is not yet ready. In
            // that case there is no navigation to wait for, and the code goes straight to polling.
            // WaitAsync throws TimeoutException after 10 seconds.
            if (Load(path, settings))
                await completed.Task.WaitAsync(TimeSpan.FromSeconds(10), token);
            // Pauses, hides and rewinds in case the page was left playing from an earlier
            // presentation.
            await _webView.ExecuteScriptAsync(
                "(()=>{const v=document.querySelector('video');if(v){v.pause();v.style.opacity='0';v.currentTime=0}})()");
            // Polls every 50 ms for up to 10 seconds. ExecuteScriptAsync returns JSON, so a true
            // result arrives as "true" and an empty string as "\"\"". Any other error value means
            // the page recorded mediaError. readyState >= 2 means the current frame's data is
            // available.
            var deadline = DateTimeOffset.UtcNow.AddSeconds(10);
            while (DateTimeOffset.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                var ready = await _webView.ExecuteScriptAsync(
                    "document.body.dataset.mediaReady === '1' && document.querySelector('video')?.readyState >= 2");
                if (ready == "true") break;
                var error = await _webView.ExecuteScriptAsync(
                    "document.body.dataset.mediaError || ''");
                if (error != "\"\"")
                    throw new InvalidOperationException("O template em vídeo não pôde ser decodificado.");
                await Task.Delay(50, token);
            }
            // Checks again after the loop, whether it ended by break or by deadline. Only a false
            // result here becomes a TimeoutException, with a JSON snapshot of the video state in
            // the message.
            var finalReady = await _webView.ExecuteScriptAsync(
                "document.body.dataset.mediaReady === '1' && document.querySelector('video')?.readyState >= 2");
            if (finalReady != "true")
            {
                var diagnostic = await _webView.ExecuteScriptAsync(
                    "(()=>{const v=document.querySelector('video');return JSON.stringify({readyState:v?.readyState,networkState:v?.networkState,currentSrc:v?.currentSrc,error:v?.error&&{code:v.error.code,message:v.error.message},mediaError:document.body.dataset.mediaError||''})})()");
                throw new TimeoutException(
                    "O template em vídeo demorou demais para ficar pronto. Diagnóstico: " + diagnostic);
            }
            await _webView.ExecuteScriptAsync(
                "(()=>{const v=document.querySelector('video');if(v){v.pause();v.currentTime=0}})()");
            // Set only here and cleared by Load or Stop, so IsTemplateReady cannot report a page
            // whose decode was not confirmed.
            _mediaReady = true;
        }
        finally
        {
            // An InvalidOperationException while detaching the handler is ignored, so the gate is
            // always released.
            if (core is not null && navigationCompleted is not null)
            {
                try { core.NavigationCompleted -= navigationCompleted; }
                catch (InvalidOperationException) { }
            }
            if (!IsPresented) Opacity = 0;
            _preloadGate.Release();
        }
    }

    /// <summary>
    /// Requires a prior PreloadTemplateAsync for the same path. If Load has to navigate, the
    /// template was not preloaded, so the method throws (leaving the new navigation under way and
    /// _mediaReady false).
    /// </summary>
    public async Task PresentFirstFrameAsync(
        string path, TemplateVideoViewportSettings settings, bool instantSwap,
        Func<bool>? commitHandoff, CancellationToken token)
    {
        EnsureReady();
        if (Load(path, settings))
            throw new InvalidOperationException("O template em vídeo não foi pré-carregado.");
        // Passing null removes running animations so the local X and Y values below take effect.
        _motion.BeginAnimation(TranslateTransform.XProperty, null);
        _motion.BeginAnimation(TranslateTransform.YProperty, null);
        // For a 1920x1080 layer, EntryOffset gives (-768, 432), so the slide starts 40% to the
        // left and 40% down. With instantSwap the video appears in place.
        var (offsetX, offsetY) = instantSwap ? (0d, 0d) : EntryOffset();
        _motion.X = offsetX;
        _motion.Y = offsetY;
        Opacity = 0;
        UpdateLayout();
        // The WPF layer is still at opacity 0 here. The in-page video is hidden and
        // presentationReady is cleared before playback restarts.
        await _webView.ExecuteScriptAsync(
            "(()=>{const v=document.querySelector('video');if(v)v.style.opacity='0';document.body.dataset.presentationReady='0'})()");
        // Waiting at Render priority lets a render pass finish. After that, Opacity 1 makes the
        // layer visible while the video inside the page stays transparent, which keeps it
        // composited before the reveal.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render, token);
        Opacity = 1;
        UpdateLayout();
        // norrovioPlay is async and its promise is not awaited by ExecuteScriptAsync, so
        // completion is observed by polling the page flags.
        await _webView.ExecuteScriptAsync("window.norrovioPlay?.()");
        // Allows 3 seconds, polling every 15 ms, for a decoded frame or a play error.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(3);
        while (DateTimeOffset.UtcNow < deadline)
        {
            token.ThrowIfCancellationRequested();
            if (await _webView.ExecuteScriptAsync("document.body.dataset.presentationReady === '1'") == "true")
                break;
            var error = await _webView.ExecuteScriptAsync(
                "document.body.dataset.presentationError || ''");
            if (error != "\"\"")
                throw new InvalidOperationException(
                    "O primeiro quadro do template em vídeo não pôde ser apresentado.");
            await Task.Delay(15, token);
        }
        if (await _webView.ExecuteScriptAsync("document.body.dataset.presentationReady === '1'") != "true")
            throw new TimeoutException("O primeiro quadro do template em vídeo não chegou à composição a tempo.");
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render, token);
        // If the caller's handoff check returns false, the layer is hidden and the method returns
        // normally, without presenting or throwing.
        if (commitHandoff is not null && !commitHandoff())
        {
            HideImmediately();
            return;
        }
        // The video is revealed only after the handoff, and IsPresented becomes true right after.
        await _webView.ExecuteScriptAsync(
            "(()=>{const v=document.querySelector('video');if(v)v.style.opacity='1'})()");
        IsPresented = true;
        UpdateLayout();
        // Slides from the entry offset back to zero with an ease-out over MotionDuration.
        if (!instantSwap)
        {
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            _motion.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(offsetX, 0, MotionDuration)
            { EasingFunction = ease });
            _motion.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(offsetY, 0, MotionDuration)
            { EasingFunction = ease });
        }
    }

    /// <summary>
    /// When nothing is presented, the method only pauses and calls completed synchronously.
    /// Otherwise it slides from the current position to the entry offset with an ease-in, and the X
    /// animation's Completed event hides the layer and then calls completed.
    /// </summary>
    public void HideTemplate(Action? completed = null)
    {
        if (!IsPresented)
        {
            PausePreservingBuffer();
            completed?.Invoke();
            return;
        }
        var (toX, toY) = EntryOffset();
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseIn };
        var x = new DoubleAnimation(_motion.X, toX, MotionDuration) { EasingFunction = ease };
        x.Completed += (_, _) => { HideImmediately(); completed?.Invoke(); };
        _motion.BeginAnimation(TranslateTransform.XProperty, x);
        _motion.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(_motion.Y, toY, MotionDuration) { EasingFunction = ease });
    }

    /// <summary>
    /// Resets the transform and opacity but keeps the page loaded, so _loadedPath and _mediaReady
    /// survive and the same path can be presented again.
    /// </summary>
    public void HideImmediately()
    {
        _motion.BeginAnimation(TranslateTransform.XProperty, null);
        _motion.BeginAnimation(TranslateTransform.YProperty, null);
        _motion.X = _motion.Y = 0;
        Opacity = 0;
        IsPresented = false;
        PausePreservingBuffer();
    }

    /// <summary>
    /// Returns false with no side effects when the full path is already loaded. Otherwise it
    /// rewrites the player page in the media folder only if it is missing or differs, then
    /// navigates with the escaped file name. For C:\t\Intro 1.webm, the query becomes
    /// ?file=Intro%201.webm, resolved next to the page. _loadedPath is set before the navigation
    /// completes.
    /// </summary>
    private bool Load(string path, TemplateVideoViewportSettings settings)
    {
        var full = Path.GetFullPath(path);
        if (string.Equals(_loadedPath, full, StringComparison.OrdinalIgnoreCase)) return false;
        _mediaReady = false; var dir = Path.GetDirectoryName(full) ?? throw new InvalidOperationException("Pasta do template indisponível.");
        var player = Path.Combine(dir, PlayerFileName);
        if (!File.Exists(player) || File.ReadAllText(player) != PlayerHtml)
            File.WriteAllText(player, PlayerHtml);
        var mediaUri = Uri.EscapeDataString(Path.GetFileName(path));
        _playerPageUri = new Uri(player).AbsoluteUri;
        _webView.CoreWebView2.Navigate(_playerPageUri + "?file=" + mediaUri);
        _loadedPath = full;
        return true;
    }

    /// <summary>
    /// Fire-and-forget: the returned task is discarded, and a synchronous InvalidOperationException
    /// is ignored.
    /// </summary>
    private void PausePreservingBuffer()
    {
        if (_ready && _webView.CoreWebView2 is not null)
        {
            try { _ = _webView.ExecuteScriptAsync("window.norrovioPause?.()"); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Clears the loaded state so the next Load navigates again, and replaces the page with an
    /// empty transparent document.
    /// </summary>
    private void Stop()
    {
        _loadedPath = null;
        _mediaReady = false;
        if (_ready && _webView.CoreWebView2 is { } core)
        {
            try { core.NavigateToString("<!doctype html><html style='background:transparent'></html>"); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Checks only that preparation finished. It does not consult _closed.
    /// </summary>
    private void EnsureReady()
    {
        if (!_ready) throw new InvalidOperationException("A camada transparente do template ainda está iniciando.");
    }

    /// <summary>
    /// The offset is 40% of the current size: leftward on X, downward on Y.
    /// </summary>
    private (double X, double Y) EntryOffset() => (-ActualWidth * 0.4, ActualHeight * 0.4);

    /// <summary>
    /// Marks the layer closed first, so IsReady turns false and a later preload throws
    /// ObjectDisposedException. Each teardown step ignores InvalidOperationException so the next
    /// one still runs.
    /// </summary>
    public void CloseSafely()
    {
        _closed = true;
        try { HideImmediately(); Stop(); } catch (InvalidOperationException) { }
        try { _webView.Dispose(); } catch (InvalidOperationException) { }
    }
}
