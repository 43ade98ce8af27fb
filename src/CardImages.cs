/*
 * A Godot node whose ready and per-frame callbacks do nothing.
 */
using Godot;

public partial class CardImages : Node
{
  public override void _Ready()
  {
  }

  public override void _Process(double delta)
  {
  }
}
