namespace ObleNo.Application.Workspace;

/// <summary>
/// Menu entry: a leaf link when Route is set, a submenu when Children is set.
/// </summary>
public sealed record DesktopMenuItem(string Id, string Title, string? Route = null, IReadOnlyList<DesktopMenuItem>? Children = null);

public sealed record DesktopMenuGroup(string Id, string Title, string Icon, IReadOnlyList<DesktopMenuItem> Items);
