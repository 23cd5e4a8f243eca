/*
 * One chat message in a dialog, holding its model id, an untyped payload, context type, timestamp,
 * sender role and rating.
 */
using System;
using WelveLia.Domain.Gpt.Enums;

namespace WelveLia.ViewModels.ChatAI;

public class ChatAiMessageViewModel
{
  public string Id { get; set; }
  public string DialogId { get; set; }

  public int ModelId { get; set; }
    
  public object Data { get; set; }
    
  public MessageContextType ContextType { get; set; }
    
  public DateTime Date { get; set; }
    
  public MessageRoleType RoleType { get; set; }
  public MessageRateType RateType { get; set; }
}
