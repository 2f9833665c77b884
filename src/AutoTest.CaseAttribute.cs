using System;
using UnityEngine;

namespace Tides
{
    // Marca as rotinas de caso automático.
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class AutoCaseAttribute : Attribute
    {
        /// <summary>
        /// Text label for the case; the attribute may be placed only on methods.
        /// </summary>
        public string Name;

        public AutoCaseAttribute(string name)
        {
            Name = name;
        }
    }

    // Rodador genérico de casos automáticos.
    public sealed partial class AutoTest : MonoBehaviour
    {
    }
}
