/// <summary>
/// Vector glyphs drawn by VrStyle.DrawVectorIcon. Kinds without a case there draw nothing.
/// </summary>
internal enum VrIconKind
{
    None,
    Gear, Refresh, Minimize, Maximize, Restore, Close, Cross, Check, Back, Play, Bolt, Star,
    Edit, Plus, VoiceOn, VoiceOff, Notes, Help, Music, MusicOff, Copy, Import, Folder, Info,
    Warning, Toggle, ToggleOff
}
