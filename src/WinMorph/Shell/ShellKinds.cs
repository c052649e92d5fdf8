namespace WinMorph.Shell;

// the kinds a theme picks; the shell switches on them

/// <summary>Screen edge of a bar, in the order of ABE_LEFT..ABE_BOTTOM.</summary>
public enum Edge { Left, Top, Right, Bottom }

/// <summary>Bar layout; Bottom first: the win7 theme sets none and gets the classic bar.</summary>
public enum BarLayout { Bottom, Floating, TerminalTop, Mac }

public enum BtnStyle { Glass, Text, Pill }

public enum StartKind { Orb, Terminal, Zen, Mac }

public enum MenuKind { Seven, Palette, Zen, Launchpad }

public enum LockKind { Seven, Terminal, Zen, Mac }

public enum SwitchKind { Aero, Table, Shoji, Mac }
