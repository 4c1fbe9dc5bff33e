using UnityEngine;

public class particle : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        // Follows the target car every frame, so GameCar.targetCar must be set before this object
        // is active.
        transform.position = GameCar.targetCar.unityPosition;       
    }

    void play() 
    {
        
    }
}
