/*
 * Empty abstract base for view models that adds nothing to BindableBase.
 */
using System.Runtime.CompilerServices;

namespace FenriTra.App.Infrastructure;

public abstract class ViewModelBase : BindableBase
{
}
