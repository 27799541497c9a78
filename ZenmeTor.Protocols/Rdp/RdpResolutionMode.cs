namespace ZenmeTor.Protocols.Rdp;

/// <summary>Résolution du bureau distant.</summary>
public enum RdpResolutionMode
{
    /// <summary>Suit la taille de l'onglet.</summary>
    ViewportAdaptive,

    /// <summary>Largeur et hauteur des paramètres.</summary>
    Fixed,

    /// <summary>Taille de l'écran, en plein écran.</summary>
    FullScreen,
}
