/*
 * An empty component; callers set only its inherited name before passing it to CharacterAttack.
 */
using UnityEngine;

public class AttackBase : MonoBehaviour
{
}
