/*
 * Describes an input that can be required and shows a validation message, and that raises an event
 * when its validation state changes.
 */
using System;

namespace Plugin.InputKit
{
    public interface IValidatable
    {
        bool IsRequired { get; set; }

        bool IsValidated { get; }

        string ValidationMessage { get; set; }

        void DisplayValidation();

        event EventHandler ValidationChanged;
    }
}
