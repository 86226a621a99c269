using UnityEngine;

/// <summary>
/// Both Unity messages are empty, so adding this component changes no behaviour.
/// </summary>
public class TestCompression : MonoBehaviour
{
	// Start is called before the first frame update
	void Start()
	{

	}

	// Update is called once per frame
	void Update()
	{

	}
}
