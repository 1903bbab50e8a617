// Plain stand-in for the CAD host's .NET API (Teigha.DatabaseServices): multiline text.
// It is no copy of the host; see README.
// TODO(issue 7): the plain text without format codes.
using System;

namespace Teigha.DatabaseServices
{
    [Serializable]
    public class MText : Entity
    {
        public string Contents { get; set; }
        public string Text { get { throw new NotImplementedException(); } }
        public bool BackgroundFill { get; set; }
    }
}
