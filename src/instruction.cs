using UnityEngine;
using Rewired;
