using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent;

public sealed partial class TurnJournal
{
}
