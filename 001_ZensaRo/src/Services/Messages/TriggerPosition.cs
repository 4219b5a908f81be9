/*
 * Two trigger positions, Down then Up, with implicit values 0 and 1.
 */
namespace ZensaRo.Services.Messages;

public enum TriggerPosition
{
    Down,
    Up
}
