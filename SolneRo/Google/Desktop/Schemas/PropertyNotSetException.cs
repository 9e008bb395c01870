/*
 * Exception type whose optional message names the property that was not set.
 */
using System;

namespace SolneRo.Google.Desktop.Schemas
{
    public class PropertyNotSetException : Exception
    {
        public PropertyNotSetException()
        {
        }

        public PropertyNotSetException(string property)
            : base(property)
        {
        }
    }
}
