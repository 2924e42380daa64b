fx_version 'cerulean'
game 'common'

rf_product 'example-legacy'
rf_requires_license 'yes'
version '1.0.0'

server_script 'server.lua'
