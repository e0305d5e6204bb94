using System;

namespace SecsAdaptor.Tests
{
    /// <summary>One started program shared by the tests of a class.</summary>
    public class ProgramFixture : IDisposable
    {
        public readonly Adaptor Adaptor = new Adaptor().Start();

        public void Dispose()
        {
            Adaptor.Dispose();
        }
    }
}
