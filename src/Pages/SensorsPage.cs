using PulseTM.Core;

namespace PulseTM.Pages;

public sealed class SensorsPage : PageBase
{
}
