// Stand-in for game namespaces that the plug-in's using directives name but from which it
// calls nothing: one empty type each, so that the directives resolve.
namespace CG.Ship { internal static class NamespaceMarker { } }
namespace CG.Ship.Upgrades { internal static class NamespaceMarker { } }
namespace CG.Client { internal static class NamespaceMarker { } }
namespace CG.Localization { internal static class NamespaceMarker { } }
namespace CG.UI.MainMenu { internal static class NamespaceMarker { } }
namespace GW.Settings { internal static class NamespaceMarker { } }
namespace GW.Settings.UI { internal static class NamespaceMarker { } }
namespace VoidCrewMenu { internal static class NamespaceMarker { } }
