/*
 * JSON reply to a code check, mapping snake_case keys to a result string, remaining time, feedback
 * eligibility and session count.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Models;

public class CodeCheckResponse
{
   [JsonPropertyName("result")]
   public string? Result { get; set; }

   [JsonPropertyName("time_remaining")]
   public long TimeRemaining { get; set; }

   [JsonPropertyName("feedback_eligible")]
   public bool FeedbackEligible { get; set; }

   [JsonPropertyName("session_count")]
   public int SessionCount { get; set; }
}
