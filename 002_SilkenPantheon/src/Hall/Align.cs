/*
 * Vertical alignment choices: bottom, centre or top.
 */
using UnityEngine;
using SilkenPantheon.Core;

namespace SilkenPantheon.Hall
{
    internal enum Align { Bottom, Center, Top }
}
