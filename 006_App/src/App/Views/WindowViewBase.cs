/*
 * Abstract view model base that gives derived windows read-only access to a page host held in a
 * readonly field.
 */
namespace App.Views
{
    using CTw4EF6HVH4GbQXFAFW;
    using MmnhLONiv5vevsfeIC;

    internal abstract class WindowViewBase : ViewModelBase
    {
        private readonly IPageHost baseWindowVM;

        public IPageHost BaseWindowVM
        {
            get { return this.baseWindowVM; }
        }
    }
}
