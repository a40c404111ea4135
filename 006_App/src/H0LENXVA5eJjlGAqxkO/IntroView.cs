/*
 * An intro view that passes its context and owner unchanged to its base constructor.
 */
namespace H0LENXVA5eJjlGAqxkO
{
    internal class IntroView : IHostedView, IStateful
    {
        public IntroView(IntroContext context, object owner)
            : base(context, owner)
        { }
    }
}
