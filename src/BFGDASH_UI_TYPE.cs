/*
 * Dash UI kinds: NONE is zero, followed by three more kinds.
 */
using UnityEngine;


public enum BFGDASH_UI_TYPE
{
	BFGDASH_UI_TYPE_NONE	= 0,
	BFGDASH_UI_TYPE_DASHFULL
	,BFGDASH_UI_TYPE_DASHWIN
	,BFGDASH_UI_TYPE_MOREGAMES
}
