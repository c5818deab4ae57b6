// Stand-in for the Licence classes of Aspose.Words, .Cells, .Slides, .Pdf and .Email.
// SetLicense always refuses (throws), whatever stream it is given, also null: no licence
// can be set, so the licence checks of the callers stay in force.
using System.IO;

namespace Aspose
{
    public abstract class RefusedLicense
    {
        public void SetLicense(Stream stream)
        {
            throw StandIn.LicenceRefused();
        }
    }
}

namespace Aspose.Words
{
    public class License : RefusedLicense
    {
    }
}

namespace Aspose.Cells
{
    public class License : RefusedLicense
    {
    }
}

namespace Aspose.Slides
{
    public class License : RefusedLicense
    {
    }
}

namespace Aspose.Pdf
{
    public class License : RefusedLicense
    {
    }
}

namespace Aspose.Email
{
    public class License : RefusedLicense
    {
    }
}
