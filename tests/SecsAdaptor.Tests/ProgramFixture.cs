/*
 * Builds one Adaptor, lets a subclass prepare it, then starts it; disposing the fixture disposes
 * the adaptor.
 */
using System;

namespace SecsAdaptor.Tests
{
    /// <summary>One started program shared by the tests of a class.</summary>
    public class ProgramFixture : IDisposable
    {
        public readonly Adaptor Adaptor;

        public ProgramFixture() : this(m_Adaptor => { })
        {
        }

        protected ProgramFixture(Action<Adaptor> m_Prepare)
        {
            Adaptor = new Adaptor();
            // Preparation runs before Start, so anything it sets is already in place when the
            // adaptor starts.
            m_Prepare(Adaptor);
            Adaptor.Start();
        }

        public void Dispose()
        {
            Adaptor.Dispose();
        }
    }
}
