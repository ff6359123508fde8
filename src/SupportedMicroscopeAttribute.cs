/*
 * Marks a class or struct with one SEM model it supports; it can be applied several times and is
 * inherited.
 */
using System;
using ThermoScientific.AFA.Enums;

namespace RAFA
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true, Inherited = true)]
    public class SupportedMicroscopeAttribute : Attribute
    {
        public SEMModelType Model { get; private set; }

        public SupportedMicroscopeAttribute(SEMModelType model)
        {
            this.Model = model;
        }
    }
}
