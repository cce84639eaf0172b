/*
 * Base view model that combines CommunityToolkit property change notification with an empty,
 * overridable Dispose.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace beltetro.ellaLin.ViewModels
{
    public class ViewModelBase : ObservableObject, IDisposable
    {
        public virtual void Dispose()
        {
        }
    }
}
