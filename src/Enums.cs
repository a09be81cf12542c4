using System;

/// <summary>
/// Determines the way container controls like panels and scroll panels
/// handle automatic layout when the child controls are modified
/// </summary>
public enum dfControlOrientation
{
	Horizontal,
	Vertical
}

/// <summary>
/// Specifies the anchorStyle styles that can be applied to a control.
/// </summary>
[Flags]
public enum dfAnchorStyle
{
	Top = 1,
	Bottom = 2,
	Left = 4,
	Right = 8,
	/// <summary>
	/// All is 1|2|4|8 = 15 and does not include the centering or Proportional flags.
	/// </summary>
	All = Top | Bottom | Left | Right,
	/// <summary>
	/// Bits 16 and 32 are skipped, so the centering flags start at 64.
	/// </summary>
	CenterHorizontal = 64,
	CenterVertical = 128,
	Proportional = 256,
	/// <summary>
	/// None is zero and is the default value even though it is declared last; it sets no bits.
	/// </summary>
	None	= 0
}

public enum dfDragDropState
{
	None,
	Dragging,
	Dropped,
	Denied,
	Cancelled,
	CancelledNoTarget
}

public enum dfFillDirection
{
	Horizontal,
	Vertical
}

public enum dfGestureState
{
	None,
	Possible,
	Began,
	Changed,
	Ended,
	Cancelled,
	Failed
}

public enum dfIntersectionType
{
	None,
	Inside,
	Intersecting
}

/// <summary>
/// None is first, so it is the default; values follow declaration order, so inserting a code shifts
/// every later value.
/// </summary>
public enum dfLanguageCode
{
	None,
	AB,
	AA,
	AF,
	SQ,
	AM,
	AR,
	AN,
	HY,
	AS,
	AE,
	AY,
	AZ,
	BA,
	EU,
	BE,
	BN,
	BH,
	BI,
	BS,
	BR,
	BG,
	MY,
	CA,
	CH,
	CE,
	ZH,
	CU,
	CV,
	KW,
	CO,
	HR,
	CS,
	DA,
	DV,
	NL,
	DZ,
	EN,
	EO,
	ET,
	FO,
	FJ,
	FI,
	FR,
	GD,
	GL,
	KA,
	DE,
	EL,
	GN,
	GU,
	HT,
	HA,
	HE,
	HZ,
	HI,
	HO,
	HU,
	IS,
	IO,
	ID,
	IA,
	IE,
	IU,
	IK,
	GA,
	IT,
	JA,
	JV,
	KL,
	KN,
	KS,
	KK,
	KM,
	KI,
	RW,
	KY,
	KV,
	KO,
	KJ,
	KU,
	LO,
	LA,
	LV,
	LI,
	LN,
	LT,
	LB,
	MK,
	MG,
	MS,
	ML,
	MT,
	GV,
	MI,
	MR,
	MH,
	MO,
	MN,
	NA,
	NV,
	ND,
	NR,
	NG,
	NE,
	SE,
	NO,
	NB,
	NN,
	NY,
	OC,
	OR,
	OM,
	OS,
	PI,
	PA,
	FA,
	PL,
	PT,
	PS,
	QU,
	RM,
	RO,
	RN,
	RU,
	SM,
	SG,
	SA,
	SC,
	SH,
	SR,
	SN,
	II,
	SD,
	SI,
	SK,
	SL,
	SO,
	ST,
	ES,
	SU,
	SW,
	SS,
	SV,
	TL,
	TY,
	TG,
	TA,
	TT,
	TE,
	TH,
	BO,
	TI,
	TO,
	TS,
	TN,
	TR,
	TK,
	TW,
	UG,
	UK,
	UR,
	UZ,
	VI,
	VO,
	WA,
	CY,
	FY,
	WO,
	XH,
	YI,
	YO,
	ZA,
	ZU
}

public enum dfMarkupTextAlign
{
	Left, Right, Center, Justify
}

public enum dfMarkupTextDecoration
{
	None, Underline, Overline, LineThrough
}

public enum dfMarkupTokenType
{
	Invalid,
	Text,
	Whitespace,
	Newline,
	StartTag,
	EndTag
}

public enum dfMarkupVerticalAlign
{
	Baseline,
	Top,
	Middle,
	Bottom,
	/// <summary>
	/// None is declared last, so Baseline, not None, is the default value.
	/// </summary>
	None
}

public enum dfMobileKeyboardTrigger
{
	Manual,
	ShowOnFocus,
	ShowOnClick,
	ShowOnFocusOrClick
}

[Flags]
public enum dfMouseButtons
{
	/// <summary>
	/// The bits combine: Left|Right is 3 and all three buttons are 7.
	/// </summary>
	None	 = 0,
	Left	 = 1,
	Right	 = 2,
	Middle	 = 4
}

public enum dfPivotPoint
{
	TopLeft,
	TopCenter,
	TopRight,
	MiddleLeft,
	MiddleCenter,
	MiddleRight,
	BottomLeft,
	BottomCenter,
	BottomRight
}

public enum dfPlayDirection
{
	Forward,
	Reverse
}

public enum dfProgressFillMode
{
	Stretch,
	Fill
}

[Flags]
public enum dfSpriteFlip
{
	/// <summary>
	/// FlipHorizontal|FlipVertical is 3, which flips both axes.
	/// </summary>
	None = 0,
	FlipHorizontal = 1,
	FlipVertical = 2
}

public enum dfTextScaleMode
{
	/// <summary>
	/// The text in the control will not be scaled
	/// </summary>
	None,

	/// <summary>
	/// The size of the text will be determined by the size of the control
	/// and will be scaled automatically when the control size is changed
	/// </summary>
	ControlSize,

	/// <summary>
	/// The size of the text will be determined by the screen resolution, so
	/// on higher-resolution displays the text size will be increased to keep
	/// it proportional and legible.
	/// </summary>
	ScreenResolution

}

public enum dfTweenLoopType
{
	Once,
	Loop,
	PingPong
}

public enum dfVerticalAlignment
{
	Top,
	Middle,
	Bottom
}
