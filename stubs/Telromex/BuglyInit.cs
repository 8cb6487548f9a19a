// Stand-in for the Bugly crash-reporting SDK's Unity plug-in: BuglyInit, the component that starts
// crash reporting. Not the maker's code; written from the calls src/ makes. It does nothing here.
using UnityEngine;

public class BuglyInit : MonoBehaviour { }
