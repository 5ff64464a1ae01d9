/*
 * Holds three private integer fields and exposes a Changed event that subscribers can attach to.
 */
using System;
using UnityEngine;
using System.Security;

internal class AnimationCurveHelper
{
    private int first;

    private int second;

    private int third;

    public event Action Changed;
}
