/*
 * Tracks an overlay window's visibility as a small state machine and checks UI-thread access
 * through an injected predicate. Show, Hide and Close return false when the call would change
 * nothing, and once Close has run, no call changes state again.
 */
namespace BelriNix.Player.Windows.SponsorPlayback;
public sealed class OverlayUiDispatcherGuard(Func<bool> hasAccess) { readonly Func<bool> _hasAccess=hasAccess??throw new ArgumentNullException(nameof(hasAccess)); public void EnsureAccess(){ if(!_hasAccess()) throw new InvalidOperationException("A janela de patrocinador deve ser manipulada no Dispatcher da UI."); } }
public sealed class OverlayWindowLifecycle
{
    public bool IsVisible{get;private set;} public bool IsClosed{get;private set;}
    public bool Show(){if(IsClosed||IsVisible)return false;IsVisible=true;return true;}
    public bool Hide(){if(IsClosed||!IsVisible)return false;IsVisible=false;return true;}
    public bool Close(){if(IsClosed)return false;IsVisible=false;IsClosed=true;return true;}
}
