fx_version 'cerulean'
game 'common'

rf_product 'example-protected'
rf_requires_license 'yes'
version '1.0.0'
rf_protection_format 'RFP2'
rf_protected_payload 'loader.rfp'
rf_protected_version '1.0.0'

server_script 'server.lua'
