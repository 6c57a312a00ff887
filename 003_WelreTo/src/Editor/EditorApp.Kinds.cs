namespace WelreTo.Editor;

public sealed partial class EditorApp
{
    /// <summary>Where a game model's slot stands (the int <see cref="ArchSlot.State"/>).</summary>
    private static class ArchState
    {
        public const int Queued = 0, Loading = 1, Ready = 2, Failed = 3;
    }

    /// <summary>A slot's readiness as the graphics side asks it: the same values as <see cref="ArchState"/>.</summary>
    private static class GpuReq
    {
        public const int Ready = ArchState.Ready;
    }

    /// <summary>The hub pages the menus open, as the page numbers <see cref="OpenHub"/> takes.</summary>
    private static class Hub
    {
        public const int Export = (int)HubPage.Export, Mlo = (int)HubPage.Mlo, Properties = (int)HubPage.Object,
            Collision = (int)HubPage.Collision, Checks = (int)HubPage.Checks, Tripo = (int)HubPage.Tripo, Tools = (int)HubPage.Tools;
    }

    /// <summary>The Preferences sections, in the order of <see cref="PrefSections"/>.</summary>
    private enum PrefsPage
    {
        Keymap, Interface, Import, Library, Tripo, Addons, Files, Gta, Scripting,
    }
}
