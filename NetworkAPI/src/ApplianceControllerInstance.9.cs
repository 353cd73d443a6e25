using Matrox.Extensions;

namespace NetworkAPI
{
    public partial class ApplianceControllerInstance
    {
    }
}
