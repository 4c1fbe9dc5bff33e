using UnityEngine;

/// <summary>
/// Spawns one prefab at height 10 when started; entityPrefab is never assigned here.
/// </summary>
public class fields : MonoBehaviour
{
    private Transform tr;
    GameObject entityPrefab;

    // Use this for initialization
    void Start()
    {
        Vector3 pos = new Vector3(0, 10, 0);
        GameObject a = Instantiate(entityPrefab, pos, Quaternion.identity) as GameObject;
    }

    // Update is called once per frame
    void Update ()
    {
	
	}
}
