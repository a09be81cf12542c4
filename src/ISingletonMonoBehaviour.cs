/*
 * Lets a MonoBehaviour report whether it is a singleton object.
 */
using UnityEngine;

interface ISingletonMonoBehaviour
{
	bool isSingletonObject { get; }
}
