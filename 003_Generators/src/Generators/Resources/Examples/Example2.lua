-- Sawtooth
return 2 * x - 1
