export default {
  "Head-locked rod": "Tige asservie à la tête",
  "Show arrows": "Afficher les flèches",
  "Rotation speed": "Vitesse de rotation",
  "Rod distance": "Distance de la tige",
  "Frame": "Cadre",
  "Frame angle": "Angle du cadre",
  "Head-tilt mode": "Mode inclinaison de la tête",
  "Head angles": "Angles de la tête",
  "Head angle tolerance": "Tolérance de l'angle de la tête",
  "Screen mode": "Mode écran",
  "Session duration": "Durée de la session",
  "Angle results": "Résultats des angles"
}
