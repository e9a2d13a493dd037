/*
 * Plain settable state with no behavior of its own: pause, abort and fly flags, a speed, an
 * immediate altitude and three positions.
 */
namespace melneMex;

public class GoalState
{
    public bool pause { get; set; }
    
    public bool abort { get; set; }

    public bool fly { get; set; }
    
    public int speed { get; set; }
    
    public float immediate_alt { get; set; }

    public mavnetPosition target_position { get; set; }

    public mavnetPosition destination { get; set; }

    public mavnetPosition last_destination { get; set; }
}
