using System;

namespace DALI_Upgrade_Tool.Annotations
{
    /// <summary>
    /// Marks a method that raises INotifyPropertyChanged.PropertyChanged for the property whose name it is given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
