using UnityEngine;

/// <summary>
/// Spawns one prefab at height 10 when started; entityPrefab is set in the scene.
/// </summary>
public class fields : MonoBehaviour
{
    private Transform tr;
    [SerializeField]
    GameObject entityPrefab;

    // Use this for initialization
    void Start()
    {
        Vector3 pos = new Vector3(0, 10, 0);
        Instantiate(entityPrefab, pos, Quaternion.identity);
    }

    // Update is called once per frame
    void Update ()
    {
	
	}
}
