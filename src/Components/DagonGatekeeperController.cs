namespace GojoSatoruMod.Dagon.Components
{
}
