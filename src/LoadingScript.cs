/*
 * Shows the loading indicator by moving its object to a fixed position and hides it by moving it
 * far away, without deactivating it.
 */
using UnityEngine;

public class LoadingScript : MonoBehaviour
{
    void Start()
    {
        
    }

    public void Appear() 
    {
        gameObject.transform.position = new Vector3(960,540,100);
    }

    public void DisAppear() 
    {
        gameObject.transform.position = new Vector3(10000,10000,0);
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
