using System;
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// Defines ValidationComplete delegate
    /// </summary>
    /// <param name="instance">Calling object</param>
    /// <param name="eventArgs">Arguments</param>
    public delegate void ValidationCompleteDelegate(object instance, ValidationCompleteArgs eventArgs);
}
