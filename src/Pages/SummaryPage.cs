using PulseTM.Core;

namespace PulseTM.Pages;

public sealed class SummaryPage : PageBase
{
}
